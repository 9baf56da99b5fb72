using Newtonsoft.Json;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// The source metadata of a getSourceMetadata reply, under the keys the request names; images
	/// are base64. What wasn't asked for stays null and is left out.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class SSRMetadataDictionary {
		[JsonProperty(PropertyName="bundleid")]
		public string BundleID { get; set; }
		[JsonProperty(PropertyName="machineIcon")]
		public string MachineIcon { get; set; }
		[JsonProperty(PropertyName="machineIconAndScreenshot")]
		public string MachineIconAndScreenshot { get; set; }
		[JsonProperty(PropertyName="title")]
		public string Title { get; set; }
		[JsonProperty(PropertyName="album")]
		public string Album { get; set; }
		[JsonProperty(PropertyName="artist")]
		public string Artist { get; set; }
		[JsonProperty(PropertyName="machineName")]
		public string MachineName { get; set; }
		[JsonProperty(PropertyName="machineModel")]
		public string MachineModel { get; set; }
		[JsonProperty(PropertyName="remoteControlAvailable")]
		public bool? RemoteControlAvailable { get; set; }
		[JsonProperty(PropertyName="icon")]
		public string Icon { get; set; }
		[JsonProperty(PropertyName="albumArt")]
		public string AlbumArt { get; set; }
		[JsonProperty(PropertyName="sourceName")]
		public string SourceName { get; set; }
		[JsonProperty(PropertyName="trackMetadataAvailable")]
		public bool? TrackMetadataAvailable { get; set; }
	}
}
