/*
 * Reply message that carries a speaker dictionary. ToJSON puts the speaker under "speaker" in the
 * inherited data map before base serialization, and PopulateWithJSON reads errorCode,
 * errExplanation, replyID and data.speaker, rejecting replies that lack a replyID.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	public class SSRGetSpeakerReplyMessage : SSRReplyMessage {
		private SSRSpeakerDictionary _speaker;
		public SSRSpeakerDictionary Speaker {
			get { return _speaker; }
			set { _speaker = value; }
		}
		
		public SSRGetSpeakerReplyMessage() : base() {
			_speaker = null;
		}
		
		public override string ToJSON() {
			if (_speaker != null)			_data["speaker"] = _speaker;
			return base.ToJSON();
		}
		
		public override void PopulateWithJSON(string json) {
			dynamic jo = JObject.Parse(json);
			this.ErrorCode = jo.errorCode;
			this.ErrorExplanation = jo.errExplanation;
			ReplyID = jo.replyID;
			// The speaker token is turned back into text and deserialized into the typed
			// dictionary; a missing data.speaker fails here, before the replyID check.
			Speaker = JsonConvert.DeserializeObject<SSRSpeakerDictionary>(jo.data.speaker.ToString());

			if (this.ReplyID == null) {
				throw new SSRException("Invalid getSpeakerReply message.");
			}
		}
	}
}
