/*
 * Carries the reply to canConnectToSpeaker as a nullable yes/no flag. ToJSON adds canConnect to
 * the inherited _data only when it is set, then hands off to the base serializer. PopulateWithJSON
 * reads the flag back from the data object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
    public class SSRCanConnectToSpeakerReplyMessage : SSRReplyMessage
    {
        /// <summary>
        /// Null means the answer is unknown, and a parsed reply without it is rejected.
        /// </summary>
        private bool? _canConnect;

        public bool? CanConnect {
            get {
                return _canConnect;
            }

            set {
                _canConnect = value;
            }
        }

        public SSRCanConnectToSpeakerReplyMessage() {
            _canConnect = null;
        }

        public override string ToJSON() {
            if (_canConnect != null) _data["canConnect"] = _canConnect;

            return base.ToJSON();
        }

        public override void PopulateWithJSON(string json) {
            dynamic message = JObject.Parse(json);

            // Parse the common parts
            ErrorCode = message.errorCode;
            ErrorExplanation = message.errExplanation;
            ReplyID = message.replyID;
            CanConnect = message.data.canConnect;

            // Must have the proper fields to be valid
            if (ReplyID == null || CanConnect == null)
                throw new SSRException("Invalid canConnectToSpeakerReply message.");
        }
    }
}
