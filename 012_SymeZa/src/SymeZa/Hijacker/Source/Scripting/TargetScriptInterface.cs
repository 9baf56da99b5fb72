using System;
using System.Drawing;

namespace SymeZa.Hijacker.Source.Scripting
{
    /// <summary>
    /// Base for each player adapter. Callers check ProvidesTrackData and SupportsRemoteControl
    /// before relying on the getters or the commands.
    /// </summary>
    internal abstract class TargetScriptInterface : IDisposable
    {
        #region Public methods

        public abstract string GetTrackTitle();
        public abstract string GetTrackArtist();
        public abstract string GetTrackAlbum();
        public abstract Image GetAlbumArt();
        public abstract bool TogglePlay();
        public abstract bool SkipNext();
        public abstract bool SkipPrevious();
        public abstract bool ProvidesTrackData();
        public abstract bool SupportsRemoteControl();
        #endregion

        #region Events

        public event EventHandler MetadataUpdated;
        public event EventHandler TargetWillQuit;

        #endregion

        #region Static methods

        /// <summary>
        /// The name match ignores case. iTunes and Spotify have interfaces of their own; any other
        /// player may answer on the metadata pipe of its main process, and one that doesn't gives
        /// null, so callers must handle a null result.
        /// </summary>
        public static TargetScriptInterface ScriptInterfaceForApplication(string friendlyName, string executablePath, int mainProcessID)
        {
            if (friendlyName.ToLower() == "itunes")
                return new iTunesScriptInterface();

            if (friendlyName.ToLower() == "spotify")
                return new SpotifyScriptInterface();

            if (mainProcessID != 0)
            {
                var piped = new PipedScriptInterface(mainProcessID);
                if (piped.IsConnected())
                    return piped;
                piped.Dispose();
            }
            return null;
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// Raised from timer threads as well as COM event threads, so handlers may run off the UI
        /// thread.
        /// </summary>
        protected void OnMetadataUpdated(EventArgs e)
        {
            if (MetadataUpdated != null)
                MetadataUpdated(this, e);
        }
        protected void OnTargetWillQuit(EventArgs e)
        {
            if (TargetWillQuit != null)
                TargetWillQuit(this, e);
        }
        #endregion

        #region IDisposable

        public abstract void Dispose();

        #endregion
    }
}
