using Newtonsoft.Json;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// One audio source the sender offers, in a getSourceList reply.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class SSRSourceDictionary {
		[JsonProperty(PropertyName="friendlyName")]
		public string FriendlyName { get; set; }
		[JsonProperty(PropertyName="identifier")]
		public string Identifier { get; set; }
		/// <summary>
		/// A PNG as base64, or "".
		/// </summary>
		[JsonProperty(PropertyName="icon")]
		public string Icon { get; set; }
		/// <summary>
		/// The reply's list this source came in (e.g. "runningApplications"), which selectSource
		/// sends back as its type. Kept here, not sent.
		/// </summary>
		public string SourceType { get; set; }
	}
}
