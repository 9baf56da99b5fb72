/*
 * Represents a "speakerListChanged" message as an SSRRequestMessage. Outbound, ToJSON writes the
 * change type and speaker list into the inherited _data before the base class serializes it.
 * Inbound, PopulateWithJSON reads the header fields, change type and speakers from parsed JSON,
 * and rejects messages that lack a request or a valid change type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace SymeZa.SlipstreamRemote
{
    public class SSRSpeakerListChangedMessage : SSRRequestMessage
    {
		private SSRChangeType? _changeType;
		public SSRChangeType? ChangeType
		{
			get { return _changeType; }
			set { _changeType = value; }
		}

		private List<SSRSpeakerDictionary> _speakers;
		public List<SSRSpeakerDictionary> Speakers
		{
			get { return _speakers; }
			set { _speakers = value; }
		}

		public SSRSpeakerListChangedMessage ()
			: base ()
		{
			_request = "speakerListChanged";
			_changeType = null;
			_speakers = new List<SSRSpeakerDictionary> ();
		}

		public override string ToJSON ()
		{
			// The enum's name is sent, not its numeric value, and the key is left out when no
			// change type is set.
			if (_changeType.HasValue)
				_data ["changeType"] = Enum.GetName (typeof (SSRChangeType), _changeType);

			// A null or empty list leaves out the "speakers" key entirely.
			if (_speakers != null && _speakers.Count > 0)
				_data ["speakers"] = _speakers;

			// RequestID is cleared before serialization.
			RequestID = null;
			return base.ToJSON ();
		}

		public override void PopulateWithJSON (string json)
		{
			dynamic obj = JObject.Parse (json);
			ErrorCode = obj.errorCode;
			ErrorExplanation = obj.errExplanation;
			Request = obj.request;
			RequestID = obj.requestID;

			string changeTypeValue = obj.data.changeType;
			SSRChangeType changeType;
			// TryParse fails on a missing or unknown name, throwing before any speakers are read.
			if (!Enum.TryParse (changeTypeValue, out changeType))
				throw new SSRException ("Invalid changeType.");
			ChangeType = changeType;

			if (obj.data.speakers != null)
			foreach (var sd in obj.data.speakers) {
				// Each element is turned back into JSON text and deserialized on its own.
				SSRSpeakerDictionary speakerDictionary = JsonConvert.DeserializeObject<SSRSpeakerDictionary> (sd.ToString ());
				Speakers.Add (speakerDictionary);
			}

			if (Request == null || ChangeType == null)
				throw new SSRException ("Invalid speakerListChanged message.");
		}
    }
}
