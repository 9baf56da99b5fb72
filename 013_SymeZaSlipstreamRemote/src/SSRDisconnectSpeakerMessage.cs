/*
 * Builds and parses the "disconnectSpeaker" request, which names a speaker by a short identifier,
 * a long one, or both. ToJSON copies whichever identifiers are set into _data before deferring to
 * the base ToJSON, and PopulateWithJSON reads them back from the nested "data" object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	public class SSRDisconnectSpeakerMessage : SSRRequestMessage
	{
		private string _longIdentifier;
		private string _identifier;
		public string LongIdentifier { get { return _longIdentifier; } set { _longIdentifier = value; } }
		public string Identifier { get { return _identifier; } set { _identifier = value; } }
		public SSRDisconnectSpeakerMessage() : base() {
			_request = "disconnectSpeaker";
			_longIdentifier = null;
			_identifier = null;
		}
		public override string ToJSON() {
			if (_longIdentifier != null)
				_data["longIdentifier"] = _longIdentifier;
			if (_identifier != null)
				_data["identifier"] = _identifier;
			return (base.ToJSON());
		}
		public override void PopulateWithJSON(string json) {
			dynamic data = JObject.Parse(json);
			ErrorCode = data.errorCode;
			ErrorExplanation = data.errExplanation;
			Request = data.request;
			RequestID = data.requestID;
			Identifier = data.data.identifier;
			LongIdentifier = data.data.longIdentifier;
			// Either identifier alone is enough, so this throws only when both are missing or when
			// the request name or request ID is absent.
			if (RequestID == null || Request == null || (Identifier == null && LongIdentifier == null))
				throw new SSRException("Invalid disconnectSpeaker message.");
		}
	}
}
