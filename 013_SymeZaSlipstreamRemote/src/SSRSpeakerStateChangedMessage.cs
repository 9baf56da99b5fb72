/*
 * Carries a speakerStateChanged message in both directions: ToJSON copies the two identifier lists
 * into the inherited data map before base serialisation, and PopulateWithJSON fills the same lists
 * from parsed JSON text. Both identifier lists start empty in the constructor.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote
{
	public class SSRSpeakerStateChangedMessage : SSRRequestMessage
	{
		private List<string> _identifiers;
		public List<string> Identifiers
		{
			get { return _identifiers; }
			set { _identifiers = value; }
		}

		private List<string> _longIdentifiers;
		public List<string> LongIdentifiers
		{
			get { return _longIdentifiers; }
			set { _longIdentifiers = value; }
		}

		public SSRSpeakerStateChangedMessage()
		{
			// The request name is fixed here, but PopulateWithJSON overwrites Request with
			// whatever the parsed text holds.
			_request = "speakerStateChanged";

			_identifiers = new List<string>();
			_longIdentifiers = new List<string>();
		}

		public override string ToJSON()
		{
			// Empty lists are skipped, so their keys are not written, and any value already in
			// _data stays.
			if (_identifiers != null && _identifiers.Count > 0)
				_data["identifiers"] = _identifiers;

			if (_longIdentifiers != null && _longIdentifiers.Count > 0)
				_data["longIdentifiers"] = _longIdentifiers;

			// RequestID is cleared on every call, before the base serialises the message.
			RequestID = null;

			return base.ToJSON();
		}

		public override void PopulateWithJSON(string json)
		{
			dynamic message = JObject.Parse(json);

			ErrorCode			= message.errorCode;
			ErrorExplanation	= message.errExplanation;
			Request				= message.request;
			RequestID			= message.requestID;

			// Entries are appended to the current lists, so populating twice accumulates values
			// instead of replacing them.
			if (message.data.identifiers != null)
			{
				foreach (var identifier in message.data.identifiers)
					Identifiers.Add((string)identifier);
			}

			if (message.data.longIdentifiers != null)
			{
				foreach (var identifier in message.data.longIdentifiers)
					LongIdentifiers.Add((string)identifier);
			}

			// This check runs only after every field has been assigned, so an invalid message
			// still leaves those assignments in place.
			if (Identifiers == null || Request == null)
				throw new SSRException("Invalid speakerStateChanged message.");
		}
	}
}
