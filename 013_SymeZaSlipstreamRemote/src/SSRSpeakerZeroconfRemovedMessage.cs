using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote {

	/// <summary>
	/// SSRSpeakerZeroconfRemovedMessage
	/// This message is sent by Slipstream when something is removed from the network.
	/// </summary>
	public class SSRSpeakerZeroconfRemovedMessage : SSRRequestMessage
	{
		/// <summary>
		/// Speakers that were keeping Slipstream running in the background that should no longer be considered active.
		/// </summary>
		private List<String> _identifiers;
		public List<String> Identifiers {
			get { return _identifiers; }
			set { _identifiers = value; }
		}
		
		/// <summary>
		/// Create a <code>speakerZeroconfRemoved</code> message.
		/// </summary>
		public SSRSpeakerZeroconfRemovedMessage()
		{
			_request = "speakerZeroconfRemoved";
			_identifiers = new List<string>();
		}
		
		/// <summary>
		/// Represent <code>SSRSpeakerZeroconfRemovedMessage</code> as JSON.
		/// </summary>
		/// <returns>Message encoded as JSON.</returns>
		public override string ToJSON()
		{
			// An empty or null list leaves the identifiers key out of the data entirely.
			if (_identifiers != null && _identifiers.Count > 0)
				_data["identifiers"] = _identifiers;
			// The request ID is always cleared before encoding, so this message never carries one
			// even if a caller set it.
			RequestID = null;
			return base.ToJSON();
		}
		
		/// <summary>
		/// Fill-in <code>SSRSpeakerZeroconfRemovedMessage</code> with JSON data.
		/// </summary>
		/// <param name="json">String containing valid JSON message.</param>
		public override void PopulateWithJSON(string json)
		{
			dynamic obj = JObject.Parse(json);
			ErrorCode = obj.errorCode;
			ErrorExplanation = obj.errExplanation;
			Request = obj.request;
			RequestID = obj.requestID;
			dynamic identifiers = obj.data.identifiers;
			// Parsed identifiers are appended to the existing list, so populating the same
			// instance twice accumulates entries.
			foreach(dynamic identifier in identifiers)
			{
				Identifiers.Add((String)identifier);
			}
			// A message with no identifiers or no request name is rejected after parsing, not
			// before.
			if (Identifiers == null || Request == null || Identifiers == null || Identifiers.Count == 0)
				throw new SSRException("Invalid speakerZeroconfRemoved message.");
		}
	}
}
