/*
 * Builds and parses the canConnectToSpeaker request message. ToJSON copies whichever identifiers
 * are set into the inherited _data, then leaves serialization to the base class. PopulateWithJSON
 * goes the other way: it reads the top-level fields and the data object of a JSON string back into
 * properties. Parsing rejects a message that lacks a request ID or a request name, or that has
 * neither identifier.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
    public class SSRCanConnectToSpeakerMessage : SSRRequestMessage
    {
        private string _longIdentifier;
        private string _identifier;

        public string LongIdentifier {
            get {
                return _longIdentifier;
            }

            set {
                _longIdentifier = value;
            }
        }

        public string Identifier {
            get {
                return _identifier;
            }

            set {
                _identifier = value;
            }
        }

        public SSRCanConnectToSpeakerMessage() {
            // The request name is set at construction, so a newly built message already names
            // canConnectToSpeaker.
            _request = "canConnectToSpeaker";

            _longIdentifier = null;
            _identifier = null;
        }

        public override string ToJSON() {
            // Null identifiers are skipped, so an identifier that was never set is not written
            // into the data.
            if (_longIdentifier != null) _data["longIdentifier"] = _longIdentifier;
            if (_identifier != null) _data["identifier"] = _identifier;

            return base.ToJSON();
        }

        public override void PopulateWithJSON(string json) {
            dynamic message = JObject.Parse(json);

            // Parse the common parts
            ErrorCode = message.errorCode;
            ErrorExplanation = message.errExplanation;
            Request = message.request;
            RequestID = message.requestID;
            // Only one of the two identifiers has to be present, because the check below accepts
            // either.
            LongIdentifier = message.data.longIdentifier;
            Identifier = message.data.identifier;

            // Must have the proper fields to be valid
            if (RequestID == null || Request == null || (Identifier == null && LongIdentifier == null))
                throw new SSRException("Invalid canConnectToSpeaker message.");
        }
    }
}
