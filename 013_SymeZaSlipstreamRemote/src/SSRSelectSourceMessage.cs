using System;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote {
    /// <summary>
    /// A selectSource message is used to set the audio source for a specific Slipstream relay. This
    /// request is sent from an app to a Mac that is running Slipstream.
    /// </summary>
    public class SSRSelectSourceMessage : SSRRequestMessage {
        private string _identifier;
        private string _type;

        /// <summary>
        /// An identifier that can be used to identify the source for the selected relay; this
        /// field is not sent from the Mac running Slipstream.
        /// required
        /// </summary>
        public string Identifier {
            get { return _identifier; }
            set { _identifier = value; }
        }

        /// <summary>
        /// The type of source to use for the selected relay. See the
        /// determineInputSourceType request for more information on valid types.
        /// required
        /// </summary>
        public string Type {
            get { return _type; }
            set { _type = value; }
        }

        public SSRSelectSourceMessage() {
            _request = "selectSource";

            // Optional properties.
            _identifier = null;
            _type = null;
        }

        public override string ToJSON() {
            // Only non-null fields are written into the shared data object, so an unset Identifier
            // or Type is left out of the JSON rather than sent as null.
            if (_identifier != null) _data["identifier"] = _identifier;
            if (_type != null) _data["type"] = _type;
            return base.ToJSON();
        }

        public override void PopulateWithJSON(string json) {
            // Dynamic indexing hands back JToken values, which are converted to string on
            // assignment; a key that is absent yields null.
            dynamic messageObj = JObject.Parse(json);

            // Common properties.
            this.ErrorCode = messageObj["errorCode"];
            this.ErrorExplanation = messageObj["errExplanation"];
            this.Request = messageObj["request"];
            this.RequestID = messageObj["requestID"];

            // Specific properties.
            dynamic dataObj = messageObj["data"];
            this.Identifier = dataObj["identifier"];
            this.Type = dataObj["type"];

            // Validate.
            if (RequestID == null || Request == null
                || Identifier == null || Type == null) {
                throw new SSRException("Invalid selectSource message.");
            }
        }
    }
}
