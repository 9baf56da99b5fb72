using System;
using System.Runtime.InteropServices;

namespace SymeZa.Airfoil.Remoting
{
    /// <summary>
    /// In _Metadata, once IsValid() is false, every other member returns false or null.
    /// </summary>
    [ComVisible(true)]
    [Guid("34F9D645-5255-4BCB-9460-07ECB2710324")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMetadata
    {
        bool IsValid();

        bool ProvidesTrackMetadata();
        bool SupportsRemoteControl();

        // command may be PlayPause, NextTrack, or PreviousTrack.
        bool ExecuteRemoteCommand(string command);

        // These may be nil if there is no source or the source doesn't provide metadata
        // sourceName and sourceIcon are actually a source name and icon of the AF Source,
        // not the original source

        string Title();
        string Album();
        string Artist();
        string SourceName();

        // Average size should be about 250x250px, though images of any resolution are accepted

        string SourceIconBase64();
        /// <summary>
        /// The returned image is PNG encoded as base64.
        /// </summary>
        string AlbumArtBase64();
    }

}
