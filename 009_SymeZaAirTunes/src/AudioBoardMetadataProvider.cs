/*
 * Implements the speaker metadata contract with fixed, empty answers. Every image is null and
 * every text property is an empty string. Both capability flags are false, source selection and
 * remote commands report failure by returning false, and GetAvailableSources returns null. Callers
 * reaching it through ISpeakerMetadataProvider must therefore cope with null and empty results.
 * Its one action raises the inherited MetadataDidUpdate event with itself as sender.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SymeZa.SlipstreamRemote;

namespace SymeZa.AirTunes
{
    internal class AudioBoardMetadataProvider : ISpeakerMetadataProvider
    {
        #region Functions
        /// <summary>
        /// Returns null rather than an empty dictionary, so callers must check for null before
        /// enumerating; requestedIconSize has no effect.
        /// </summary>
        internal override Dictionary<String, List<SSRSourceDictionary>> GetAvailableSources(Int32 requestedIconSize)
        {
            return null;
        }

        /// <summary>
        /// Raises the base class's MetadataDidUpdate event, so subscribers are notified even though
        /// every value this provider reports is constant.
        /// </summary>
        void DoNothing()
        {
            OnMetadataDidUpdate(this, new EventArgs());
        }

        #endregion Functions

        #region Properties

        internal override Image MachineImage
        {
            get { return null; }
        }

        internal override Image BadgedMachineImage
        {
            get { return null; }
        }

        internal override Image AlbumArt
        {
            get { return null; }
        }

        internal override Image SourceIcon
        {
            get { return null; }
        }

        /// <summary>
        /// Ignores requestedSize and always yields null, like the SourceIcon property.
        /// </summary>
        internal override Image SourceIconOfSize(int requestedSize)
        {
            return null;
        }

        internal override String Title
        {
            get { return ""; }
        }

        internal override string Album
        {
            get { return ""; }
        }

        internal override String Artist
        {
            get { return ""; }
        }

        internal override String SourceID
        {
            get { return ""; }
        }

        internal override String SourceName
        {
            get { return ""; }
        }

        internal override Boolean ProvidesTrackMetadata
        {
            get { return false; }
        }

        internal override Boolean SupportsRemoteControl
        {
            get { return false; }
        }

        /// <summary>
        /// Returns false for any identifier and type, so switching source through this provider
        /// never reports success.
        /// </summary>
        internal override Boolean SetAudioSource(String identifier, String type)
        {
            return false;
        }

        internal override Boolean ExecuteRemoteCommand(SSRRemoteCommand command)
        {
            return false;
        }
        #endregion Properties
    }
}
