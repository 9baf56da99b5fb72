/*
 * Builds a getSpeakerList request or parses one from JSON, rejecting input that lacks a request
 * name or ID.
 */
namespace SymeZa.SlipstreamRemote {
	public class SSRGetSpeakerListMessage : SSRRequestMessage {
		public SSRGetSpeakerListMessage() {
			_request = "getSpeakerList";
		}

		public override void PopulateWithJSON(string json) {
			dynamic j = Newtonsoft.Json.Linq.JObject.Parse(json);
			ErrorCode = j.errorCode;
			ErrorExplanation = j.errExplanation;
			Request = j.request;
			RequestID = j.requestID;
			// Only presence is checked; the name isn't matched against getSpeakerList.
			if (RequestID == null || Request == null)
				throw new SSRException("Invalid getSpeakerList message.");
		}
	}
}
