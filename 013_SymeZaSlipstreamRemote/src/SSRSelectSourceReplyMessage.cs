using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote {
    /// <summary>
    /// A selectSourceReply message contains a response from Slipstream about the result of the
    /// selectSource request. There is no data associated with this reply, just two properties
    /// indicating success or failure and a potential error message (populated on failure).
    /// </summary>
    public class SSRSelectSourceReplyMessage : SSRReplyMessage {
        private bool? _success;
        private string _errorMessage;

        /// <summary>
        /// If the selectSource request was successful, this is true. Otherwise, this is false.
        /// required
        /// </summary>
        public bool? Success {
            get { return _success; }
            set { _success = value; }
        }

        /// <summary>
        /// A human-readable error message; this may not be populated if no error occurred.
        /// </summary>
        public string ErrorMessage {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        /// <summary>
        /// An empty constructor for creating a blank selectSourceReply message.
        /// </summary>
        public SSRSelectSourceReplyMessage() {
            // Optional properties.
            _success = null;
            _errorMessage = null;
        }

        public override string ToJSON() {
            // Success is written only when it has a value, so a blank reply produces JSON with no
            // "success" key.
            if (_success != null) _data["success"] = _success;
            if (_errorMessage != null) _data["errorMessage"] = _errorMessage;
            return base.ToJSON();
        }

        public override void PopulateWithJSON(string json) {
            // Missing keys come back as null tokens, which convert to a null bool? and a null
            // string.
            dynamic messageObj = JObject.Parse(json);

            // Common properties.
            this.ErrorCode = messageObj["errorCode"];
            this.ErrorExplanation = messageObj["errExplanation"];
            this.ReplyID = messageObj["replyID"];

            // Specific properties.
            dynamic dataObj = messageObj["data"];
            this.Success = dataObj["success"];
            this.ErrorMessage = dataObj["errorMessage"];

            // Validate.
            if (ReplyID == null || Success == null) {
                throw new SSRException("Invalid selectSourceReply message.");
            }
        }
    }
}
