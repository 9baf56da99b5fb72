/*
 * Builds and reads a "getSpeaker" request. ToJSON adds the long identifier to the shared data map
 * before the base class serializes it, and PopulateWithJSON fills the fields back from parsed
 * JSON.
 */
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace SymeZa.SlipstreamRemote
{
    /// <summary>
    /// Get the speaker
    /// </summary>

    public class SSRGetSpeakerMessage : SSRRequestMessage
    {
        private String _longIdentifier;
        public String LongIdentifier
        {
            get { return _longIdentifier; }
            set { _longIdentifier = value; }
        }
        public SSRGetSpeakerMessage() : base()
        {
            _request = "getSpeaker";
            _longIdentifier = null;
        }

        public override string ToJSON()
        {
            // A null identifier is left out of the data instead of being written as null.
            if (_longIdentifier != null)
                _data["longIdentifier"] = _longIdentifier;

			return base.ToJSON();
        }

		public override void PopulateWithJSON(String json)
		{
			dynamic o = JObject.Parse (json);

			ErrorCode = o.errorCode;
			ErrorExplanation = o.errExplanation;
			Request = o.request;
			RequestID = o.requestID;
			LongIdentifier = o.data.longIdentifier;

			// Reading requires the identifier even though ToJSON may omit it, so such a message is
			// refused here.
			if (RequestID == null || Request == null || LongIdentifier == null)
				throw new SSRException("Invalid getSpeaker message.");
		}
    }
}
