/*
 * Builds and reads the reply to a remote command, with an optional success flag and error message
 * under data; parsing requires a replyID and a success value.
 */
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	public class SSRRemoteCommandReplyMessage : SSRReplyMessage
	{
		private bool? _success;
		private string _errorMessage;
		public bool? Success {
			get { return _success; }
			set { _success = value; }
		}
		public string ErrorMessage {
			get { return _errorMessage; }
			set { _errorMessage = value; }
		}

		public SSRRemoteCommandReplyMessage()
		{
			this._success = null;
			this._errorMessage = null;
		}

		public override string ToJSON()
		{
			// Each field is written only when set, so a reply with no error message has no
			// errorMessage key.
			if(_success!=null)
				_data["success"] = _success;
			if(_errorMessage!=null)
				_data["errorMessage"] = _errorMessage;
			return base.ToJSON();
		}

		public override void PopulateWithJSON(string json)
		{
			dynamic obj = JObject.Parse(json);
			ErrorCode = obj.errorCode;
			ErrorExplanation = obj.errExplanation;
			ReplyID = obj.replyID;
			// A missing or null success leaves Success null, which the check below rejects.
			Success = obj.data.success;
			ErrorMessage = obj.data.errorMessage;

			if(ReplyID == null || Success == null)
				throw new SSRException("Invalid remoteCommandReply message.");
		}
	}
}
