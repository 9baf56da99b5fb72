using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SymeZa.SlipstreamRemote
{
    /// <summary>
    /// Reply to SSRGetSpeakerListMessage
    /// </summary>

    public class SSRGetSpeakerListReplyMessage : SSRReplyMessage
    {
        private List<SSRSpeakerDictionary> _speakers;
        public List<SSRSpeakerDictionary> Speakers
        {
            get { return _speakers; }
            set { _speakers = value; }
        }

        public SSRGetSpeakerListReplyMessage() : base()
        {
            _speakers = new List<SSRSpeakerDictionary>();
        }

        public override string ToJSON()
        {
            // An empty or null list leaves "speakers" out of the data object, so the JSON then
            // carries no speaker array at all.
            if (_speakers != null && _speakers.Count > 0)
                _data["speakers"] = _speakers;

            return base.ToJSON();
        }

		public override void PopulateWithJSON(String json)
		{
			dynamic o = JObject.Parse (json);

			ErrorCode =  o.errorCode;
			ErrorExplanation = o.errExplanation;
			ReplyID = o.replyID;

			// Each speaker is re-serialized to text and deserialized on its own into a dictionary,
			// and appended to the existing list.
			// An empty list is left out of the JSON, so a missing list reads as none.
			if (o.data.speakers != null)
			foreach (var speaker in o.data.speakers) {
				SSRSpeakerDictionary dict = JsonConvert.DeserializeObject<SSRSpeakerDictionary>(speaker.ToString());
				Speakers.Add(dict);
			}

			// The check runs only after parsing, so a reply lacking replyID may already have added
			// speakers before it throws.
			if (this.ReplyID == null)
				throw new SSRException("Invalid getSpeakerListReply message.");
		}
    }
}
