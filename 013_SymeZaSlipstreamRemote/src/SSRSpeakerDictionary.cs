using Newtonsoft.Json;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// One speaker (or group) of the sender, as the speaker lists and notifications carry it.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class SSRSpeakerDictionary {
		[JsonProperty(PropertyName="longIdentifier")]
		public string LongIdentifier { get; set; }
		[JsonProperty(PropertyName="name")]
		public string Name { get; set; }
		/// <summary>
		/// "local", "group", "bluetooth", "chromecast" or "airplay".
		/// </summary>
		[JsonProperty(PropertyName="type")]
		public string Type { get; set; }
		[JsonProperty(PropertyName="volume")]
		public float Volume { get; set; }
		[JsonProperty(PropertyName="connected")]
		public bool Connected { get; set; }
		/// <summary>
		/// Whether the speaker asks for a password.
		/// </summary>
		[JsonProperty(PropertyName="password")]
		public bool Password { get; set; }
	}
}
