using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SymeZa.SlipstreamRemote {

	/// <summary>
	/// SSRSubscribeMessage
	/// This message is sent by the client to signify interest in specific notifications.
	/// </summary>
	public class SSRSubscribeMessage : SSRRequestMessage
	{
		/// <summary>
		/// Get the notifications as a list.
		/// </summary>
		private List<String> _notifications;
		public List<String> Notifications {
			get { return _notifications; }
			set { _notifications = value; }
		}
		
		/// <summary>
		/// Create a <code>subscribe</code> message.
		/// </summary>
		public SSRSubscribeMessage()
		{
			_request = "subscribe";
			_notifications = new List<string>();
		}
		
		/// <summary>
		/// Represent <code>SSRSubscribeMessage</code> as JSON.
		/// </summary>
		/// <returns>Message encoded as JSON.</returns>
		public override string ToJSON()
		{
			// An empty or null list leaves the notifications key out of the data entirely.
			if (_notifications != null && _notifications.Count > 0)
				_data["notifications"] = _notifications;
			// Unlike the removed-speaker message, the request ID is kept in the encoded output.
			return base.ToJSON();
		}
		
		/// <summary>
		/// Fill-in <code>SSRSubscribeMessage</code> with JSON data.
		/// </summary>
		/// <param name="json">String containing valid JSON message.</param>
		public override void PopulateWithJSON(string json)
		{
			dynamic obj = JObject.Parse(json);
			ErrorCode = obj.errorCode;
			ErrorExplanation = obj.errExplanation;
			Request = obj.request;
			RequestID = obj.requestID;
			dynamic notifications = obj.data.notifications;
			// Parsed notifications are appended to the existing list, so reusing an instance keeps
			// earlier entries.
			foreach(dynamic notification in notifications)
			{
				Notifications.Add((String)notification);
			}
			// A subscribe message naming no notifications, or lacking a request name, is rejected.
			if (Notifications == null || Request == null || Notifications == null || Notifications.Count == 0)
				throw new SSRException("Invalid subscribe message.");
		}
	}
}
