using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Timers;
using JariZ;
using JariZ.Responses;

namespace SymeZa.Hijacker.Source.Scripting
{
    internal class SpotifyScriptInterface : TargetScriptInterface
    {
        #region Properties
        private SpotifyAPI _spotifyAPI;
        private CFID _session;
        
        private Timer _metaCheckTimer;
        /// <summary>
        /// Empty, to match what the getters return when there is no track, so no update fires until
        /// a track appears.
        /// </summary>
        private string _currentTrackTitle = "";
        #endregion

        internal SpotifyScriptInterface()
        {
            try
            {
                _spotifyAPI = new SpotifyAPI(SpotifyAPI.GetOAuth(), "127.0.0.1");
                _session = _spotifyAPI.CFID;
                // An error object from the session or from the first status read is turned into an
                // exception, so the catch below logs it and the timer is never started.
                if (_session.error != null)
                    throw new Exception(String.Format("Spotify returned a error {0} (0x{1})", _session.error.message, _session.error.type));
                var status = _spotifyAPI.Status;
                if (status.error != null)
                    throw new Exception(String.Format("Spotify returned a error {0} (0x{1})", status.error.message, status.error.type));

                _metaCheckTimer = new Timer(5000);
                _metaCheckTimer.Elapsed += _metaCheckTimer_Elapsed;
                _metaCheckTimer.Start();
            }
            catch(Exception e)
            {
                Logger.Write("Unable to start Spotify scripting: {0}", e);
            }
        }

        private void _metaCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var title = GetTrackTitle();
            // A failed or trackless read gives an empty string, so a title going away also counts
            // as a change.
            if (!_currentTrackTitle.Equals(title))
            {
                _currentTrackTitle = title;
                OnMetadataUpdated(EventArgs.Empty);
            }
        }

        #region Metadata
        public override Image GetAlbumArt()
        {
            try
            {
                // Each getter reads Status on its own, so title, artist and album can come from
                // different reads.
                var status = _spotifyAPI.Status;
                var artworkURI = "";
                if (status.track != null)
                    artworkURI = _spotifyAPI.getArt(status.track.album_resource.uri);
                if (!artworkURI.Equals(""))
                {
                    var webClient = new WebClient();
                    // The MemoryStream is left open because Image.FromStream needs its stream for
                    // the whole lifetime of the image.
                    return Image.FromStream(new MemoryStream(webClient.DownloadData(artworkURI)));
                }
            }
            catch(Exception e)
            {
                Logger.Write("Couldn't get track album art {0}", e);
            }
            return null;
        }

        public override string GetTrackAlbum()
        {
            try
            {
                var status = _spotifyAPI.Status;
                if (status.track != null)
                    return status.track.album_resource.name;
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't get track album {0}", e);
            }
            return "";
        }
        public override string GetTrackArtist()
        {
            try
            {
                var status = _spotifyAPI.Status;
                if (status.track != null)
                    return status.track.artist_resource.name;
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't get track artist {0}", e);
            }
            return "";
        }
        public override string GetTrackTitle()
        {
            try
            {
                var status = _spotifyAPI.Status;
                if (status.track != null)
                    return status.track.track_resource.name;
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't get track title {0}", e);
            }
            return "";
        }

        public override bool ProvidesTrackData()
        {
            return true;
        }
        public override bool SupportsRemoteControl()
        {
            return true;
        }
        #endregion

        #region Remote controls
        // From winuser.h
        private const int WM_APPCOMMAND = 0x319;
        /// <summary>
        /// WM_APPCOMMAND takes the command in the high word of lParam, so these values are command
        /// codes shifted left by 16 bits.
        /// </summary>
        private const int NextTrack = 0xB0000;
        private const int PreviousTrack = 0xC0000;
        
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, uint wParam, uint lParam);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName); //Window Class and Window Title

        public override bool SkipNext()
        {
            return SendWindowCommand(NextTrack);
        }
        public override bool SkipPrevious()
        {
            return SendWindowCommand(PreviousTrack);
        }
        private bool SendWindowCommand(uint command)
        {
            try
            {
                // FindWindow matches on the window class alone, and the null title matches any
                // title. The method reports true whenever neither call throws.
                SendMessage(FindWindow("SpotifyMainWindow", null), WM_APPCOMMAND, 0, command);
                return true;
            }
            catch(Exception e)
            {
                Logger.Write("Couldn't send remote command {0}", e);
            }
            return false;
        }
        public override bool TogglePlay()
        {
            try
            {
                // Picks pause or resume from the current playing flag; the values read are not
                // used further.
                if (_spotifyAPI.Status.playing)
                {
                    var paused = _spotifyAPI.Pause;
                }
                else
                {
                    var resumed = _spotifyAPI.Resume;
                }
                return true;
            }
            catch(Exception e)
            {
                Logger.Write("Couldn't toggle play/pause {0}", e);
            }
            return false;
        }
        #endregion

        #region cleanup

        // Public implementation of Dispose pattern callable by consumers. 
        public override void Dispose()
        {
            CleanUpManagedResources();
            CleanUpNativeResources();
            GC.SuppressFinalize(this);
        }

        protected virtual void CleanUpManagedResources()
        {
            // Only drops the references; nothing here disposes the API objects.
            _session = null;
            _spotifyAPI = null;
        }
        protected virtual void CleanUpNativeResources()
        {
            if (_metaCheckTimer != null)
            {
                _metaCheckTimer.Dispose();
                _metaCheckTimer = null;
            }
        }
        /// <summary>
        /// The finalizer stops the timer only; Dispose suppresses it.
        /// </summary>
        ~SpotifyScriptInterface()
        {
            CleanUpNativeResources();
        }

        #endregion
    }
}
