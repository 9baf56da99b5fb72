using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// Asks the server for its source defaults.
	/// </summary>
	public class SSRSynchronizeSourceDefaultsMessage : SSRRequestMessage
	{
		public SSRSynchronizeSourceDefaultsMessage()
		{
			_request = "synchronizeSourceDefaults";
		}

		public override void PopulateWithJSON(string json)
		{
			dynamic obj = JObject.Parse(json);
			// Missing properties read as null through dynamic. The error fields may be absent;
			// request and requestID may not.
			ErrorCode = obj.errorCode;
			ErrorExplanation = obj.errExplanation;
			Request = obj.request;
			RequestID = obj.requestID;

			if (RequestID == null || Request == null)
				throw new SSRException("Invalid synchronizeSourceDefaults message.");
		}
	}
}
