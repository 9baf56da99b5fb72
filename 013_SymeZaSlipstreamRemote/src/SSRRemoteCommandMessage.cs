/*
 * Builds and reads the "remoteCommand" request, which carries one SSRRemoteCommand under
 * data.commandName; ToJSON writes it by enum member name and PopulateWithJSON parses that name
 * back.
 */
using System;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	public class SSRRemoteCommandMessage : SSRRequestMessage
	{
		private SSRRemoteCommand? _commandName;
		public SSRRemoteCommand? CommandName {
			get { return _commandName; }
			set { _commandName = value; }
		}

		public SSRRemoteCommandMessage()
		{
			this._request = "remoteCommand";
			this._commandName = null;
		}

		public override string ToJSON()
		{
			// An unset command is not added to _data at all.
			if(_commandName!=null)
				_data["commandName"] = Enum.GetName(typeof(SSRRemoteCommand), _commandName);
			return base.ToJSON();
		}

		public override void PopulateWithJSON(string json)
		{
			dynamic obj = JObject.Parse(json);
			ErrorCode = obj.errorCode;
			ErrorExplanation = obj.errExplanation;
			Request = obj.request;
			RequestID = obj.requestID;
			SSRRemoteCommand commandName;
			string commandNameText = obj.data.commandName;
			// A missing or unknown name, including one in the wrong letter case, makes TryParse
			// fail and throws here, before the general field check below.
			if(!Enum.TryParse<SSRRemoteCommand>(commandNameText,out commandName)) throw new SSRException("Invalid commandName.");
			CommandName = commandName;

			if(RequestID == null || Request == null || CommandName == null)
				throw new SSRException("Invalid remoteCommand message.");
		}
	}
}
