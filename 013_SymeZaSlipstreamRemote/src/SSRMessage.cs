using System.Collections.Generic;
using Newtonsoft.Json;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// Base of every message. Serialisation is opt-in: the top level carries only the marked
	/// members ("request", "requestID", "replyID", "errorCode", "errExplanation") and "data",
	/// which each subclass fills in its ToJSON before calling this one. Null values are left out.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public abstract class SSRMessage
	{
		[JsonProperty(PropertyName = "data")]
		protected IDictionary<string, object> _data = new Dictionary<string, object>();

		/// <summary>
		/// The request ID of a request, or the reply ID of a reply.
		/// </summary>
		public abstract string MessageID { get; }

		[JsonProperty(PropertyName = "errorCode")]
		public int? ErrorCode { get; set; }

		[JsonProperty(PropertyName = "errExplanation")]
		public string ErrorExplanation { get; set; }

		public virtual string ToJSON()
		{
			var settings = new JsonSerializerSettings();
			settings.NullValueHandling = NullValueHandling.Ignore;
			return JsonConvert.SerializeObject(this, Formatting.None, settings);
		}

		public abstract void PopulateWithJSON(string json);
	}
}
