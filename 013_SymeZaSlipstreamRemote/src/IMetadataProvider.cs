using System;

namespace SymeZa.SlipstreamRemote
{
	/// <summary>
	/// What the sender plays, as the SSR server reports it in getSourceMetadata replies. Images are
	/// PNG bytes.
	/// </summary>
	public interface IMetadataProvider
	{
		event EventHandler MetadataDidUpdate;

		byte[] MachineImage { get; }
		byte[] SourceIcon { get; }
		byte[] GetSourceImage(int requestedSize);
		byte[] AlbumArt { get; }
		string Title { get; }
		string Album { get; }
		string Artist { get; }
		string SourceID { get; }
		string SourceName { get; }
		bool SupportsRemoteControl { get; }
		bool ProvidesTrackMetadata { get; }

		/// <summary>
		/// The sender's name and icon (PNG), which cast devices show while they play its audio.
		/// </summary>
		string MainAppLabel { get; }
		byte[] MainAppIcon { get; }
	}
}
