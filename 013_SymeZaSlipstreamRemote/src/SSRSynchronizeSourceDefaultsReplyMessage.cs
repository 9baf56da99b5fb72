using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// The server's source defaults by name; empty when it has none to give.
	/// </summary>
	public class SSRSynchronizeSourceDefaultsReplyMessage : SSRReplyMessage
	{
		public IDictionary<string, object> SourceDefaults { get; private set; }

		public SSRSynchronizeSourceDefaultsReplyMessage()
		{
			SourceDefaults = new Dictionary<string, object>();
		}

		public override string ToJSON()
		{
			// Empty defaults leave sourceDefaults out entirely; the reader treats that as empty.
			if (SourceDefaults.Count > 0) _data["sourceDefaults"] = SourceDefaults;
			return base.ToJSON();
		}

		public override void PopulateWithJSON(string json)
		{
			dynamic obj = JObject.Parse(json);
			ErrorCode = obj.errorCode;
			ErrorExplanation = obj.errExplanation;
			ReplyID = obj.replyID;
			if (obj.data.sourceDefaults != null)
			{
				foreach (dynamic setting in obj.data.sourceDefaults)
					SourceDefaults[(string)setting.Name] = ((JValue)setting.Value).Value;
			}

			// Checked after parsing, so defaults already read stay even when this throws.
			if (ReplyID == null)
				throw new SSRException("Invalid synchronizeSourceDefaultsReply message.");
		}
	}
}
