/*
 * Declares what a speaker's metadata source supplies: images, track text, source identity,
 * capability flags, remote commands and a listing of available sources. It is an abstract class
 * rather than an interface so it can hold the MetadataDidUpdate event and the shared helper that
 * raises it. Derived classes call that helper to notify subscribers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SymeZa.SlipstreamRemote;

namespace SymeZa.AirTunes
{
    internal abstract class ISpeakerMetadataProvider
    {
        internal abstract Image MachineImage { get; }
        internal abstract Image BadgedMachineImage { get; }
        internal abstract Image AlbumArt { get; }
        internal abstract Image SourceIcon { get; }
        internal abstract Image SourceIconOfSize(int requestedSize);

        internal abstract String Title { get; }
        internal abstract String Album { get; }
        internal abstract String Artist { get; }

        internal abstract String SourceID { get; }
        internal abstract String SourceName { get; }

        internal abstract Boolean SupportsRemoteControl { get; }
        internal abstract Boolean ProvidesTrackMetadata { get; }

        internal abstract Boolean ExecuteRemoteCommand(SSRRemoteCommand command);
        internal abstract Boolean SetAudioSource(string identifier, string type);

        internal abstract Dictionary<String, List<SSRSourceDictionary>> GetAvailableSources(Int32 requestedIconSize);

        /// <summary>
        /// Only code inside this class can invoke the event directly, which is why derived classes
        /// go through OnMetadataDidUpdate.
        /// </summary>
        internal event EventHandler MetadataDidUpdate;

        /// <summary>
        /// Checks for subscribers first because invoking a null delegate would throw; with none
        /// attached the call does nothing.
        /// </summary>
        internal void OnMetadataDidUpdate(Object sender, EventArgs e)
        {
            if (MetadataDidUpdate != null)
            {
                MetadataDidUpdate(sender, e);
            }
        }
    }
}
