/*
 * Builds and reads the connectToSpeaker request. The constructor sets the request name, ToJSON
 * copies the set identifiers and token into the inherited data map before the base class
 * serializes it, and PopulateWithJSON fills the same fields back from parsed JSON and rejects
 * incomplete messages.
 */
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote {
	public class SSRConnectToSpeakerMessage: SSRRequestMessage {

		private string _longIdentifier;
		private string _identifier;
		private string _authToken;

		public string LongIdentifier { get { return _longIdentifier; }	set { _longIdentifier = value;} }
		public string Identifier { get { return _identifier; }	set { _identifier = value;} }
		public string AuthToken { get { return _authToken; } set { _authToken = value;} }

		public SSRConnectToSpeakerMessage() {

			_request = "connectToSpeaker";
			this._longIdentifier = null;
			this._identifier = null;
			this._authToken = null;
		}

		public override string ToJSON() {

			// Null fields are left out, so the JSON has only the keys that were set.
			if (this._longIdentifier != null)
				this._data["longIdentifier"] = this._longIdentifier;

			if (this._identifier != null)
				this._data["identifier"] = this._identifier;

			if (this._authToken != null)
				this._data["authToken"] = this._authToken;

			return base.ToJSON();
		}

		public override void PopulateWithJSON(string json) {

			dynamic obj = JObject.Parse(json);

			// Casting to nullable types gives null when a key is missing, so the check below can
			// catch it.
			this.ErrorCode = (int?)obj.errorCode;
			this.ErrorExplanation = (string)obj.errExplanation;
			this.Request = (string)obj.request;
			this.RequestID = (string)obj.requestID;
			this.Identifier = (string)obj.data.identifier;
			this.LongIdentifier = (string)obj.data.longIdentifier;
			this.AuthToken = (string)obj.data.authToken;

			// Either identifier is enough, and AuthToken is optional.
			if (RequestID == null || Request == null || (Identifier == null && LongIdentifier == null))
				throw new SSRException("Invalid connectToSpeaker message.");
		}
	}
}
