/*
 * Drives iTunes through its COM automation object. It creates the application object, subscribes
 * to the quit and track-change events, and polls the title every 5 seconds as well. Every event
 * and any polled title change lead into iTunesTrackChanged, which drops the cached album art and
 * raises MetadataUpdated; the two quit events then also raise TargetWillQuit. Getters and commands
 * call the COM object inside try blocks, log failures and return null or false. Album art is
 * exported through a temp file once per track and held in memory until the next change or Dispose.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Timers;
using iTunesLib;

namespace SymeZa.Hijacker.Source.Scripting
{
    internal class iTunesScriptInterface : TargetScriptInterface
    {
        private iTunesApp _iTunesApp;
        /// <summary>
        /// Owned by this class and disposed on every metadata change. Callers get this shared
        /// instance, so a caller that keeps the image past the next change must copy it.
        /// </summary>
        private Image _cachedAlbumArt;
        private Timer _metaCheckTimer;
        /// <summary>
        /// Starts null, so the first poll always raises an update.
        /// </summary>
        private string _currentTrackTitle;

        /// <summary>
        /// The iTunes event interface names this delegate as the type of its track-changed event.
        /// The single argument carries the track object, or null when raised from inside this
        /// class.
        /// </summary>
        public delegate void iTunesTrackChangedHandler(object iTrack);

        /// <summary>
        /// Connects to iTunes (starting it if need be) and to its quit and track events, and
        /// polls the title. A failure is logged and leaves every getter and command failing.
        /// </summary>
        internal iTunesScriptInterface()
        {
            try
            {
                _iTunesApp = new iTunesApp();
                AddEventHandler("OnAboutToPromptUserToQuitEvent", new _IiTunesEvents_OnAboutToPromptUserToQuitEventEventHandler(iTunesAboutToPromptUserToQuitEvent));
                AddEventHandler("OnQuittingEvent", new _IiTunesEvents_OnQuittingEventEventHandler(iTunesQuitting));
                AddEventHandler("OnPlayerPlayingTrackChangedEvent", new iTunesTrackChangedHandler(iTunesTrackChanged));
                _metaCheckTimer = new Timer(5000);
                _metaCheckTimer.Elapsed += _metaCheckTimer_Elapsed;
                _metaCheckTimer.Start();
            }
            catch (Exception e)
            {
                Logger.Write("Unable to start iTunes scripting: {0}", e);
            }
        }

        private void AddEventHandler(string eventName, Delegate handler)
        {
            // ComAwareEventInfo hooks the handler to the named event of the iTunes object. The
            // name must match an event declared on _IiTunesEvents_Event, and the delegate must be
            // of that event's type.
            new ComAwareEventInfo(typeof(_IiTunesEvents_Event), eventName).AddEventHandler(_iTunesApp, handler);
        }
        #region Event Handlers

        private void _metaCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var title = GetTrackTitle();
            if (_currentTrackTitle == null || !_currentTrackTitle.Equals(title))
            {
                _currentTrackTitle = title;
                // Reuses the track-change path with no track, so a polled change also drops the
                // cached art.
                iTunesTrackChanged(null);
            }
        }
        private void iTunesAboutToPromptUserToQuitEvent()
        {
            // Clears the art and raises MetadataUpdated before TargetWillQuit, so listeners see
            // the update first.
            iTunesTrackChanged(null);
            OnTargetWillQuit(EventArgs.Empty);
        }
        private void iTunesQuitting()
        {
            iTunesTrackChanged(null);
            OnTargetWillQuit(EventArgs.Empty);
        }
        private void iTunesTrackChanged(object iTrack)
        {
            if (_cachedAlbumArt != null)
            {
                _cachedAlbumArt.Dispose();
                _cachedAlbumArt = null;
            }
            OnMetadataUpdated(EventArgs.Empty);
        }

        #endregion

        public override bool SupportsRemoteControl()
        {
            return true;
        }
        public override bool ProvidesTrackData()
        {
            return true;
        }
        public override string GetTrackTitle()
        {
            try
            {
                var track = _iTunesApp.CurrentTrack;

                // Use the stream title instead of track's name, if available
                if (_iTunesApp.CurrentStreamTitle != null)
                    return _iTunesApp.CurrentStreamTitle;

                if (track != null)
                    return track.Name;
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't get iTunes track name: {0}", e);
            }
            // Null when there is neither a stream title nor a track, or when a call failed; the
            // poller compares this null like any other title.
            return null;
        }
        public override string GetTrackArtist()
        {
            try
            {
                var track = _iTunesApp.CurrentTrack;
                if (track != null)
                {
                    return track.Artist;
                }
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't get iTunes track artist: {0}", e);
            }
            return null;
        }
        public override string GetTrackAlbum()
        {
            try
            {
                var track = _iTunesApp.CurrentTrack;
                if (track != null)
                {
                    return track.Album;
                }
            }
            catch(Exception e)
            {
                Logger.Write("Couldn't get iTunes track album: {0}", e);
            }
            return null;
        }
        public override Image GetAlbumArt()
        {
            try
            {
                // An export happens only when nothing is cached. A track without artwork leaves
                // the cache null, so every call on such a track repeats the lookup.
                if (_cachedAlbumArt == null)
                {
                    var track = _iTunesApp.CurrentTrack;
                    if (track != null && track.Artwork != null && track.Artwork.Count > 0)
                    {
                        // GetTempFileName creates an empty file, and the finally block deletes it
                        // whether or not the export and load succeed.
                        var imageLocation = Path.GetTempFileName();
                        try
                        {
                            // The collection is indexed from 1 here, and the Count > 0 check
                            // guarantees that entry exists.
                            track.Artwork[1].SaveArtworkToFile(imageLocation);
                            using (var fileArt = new Bitmap(imageLocation))
                            {
                                // A Bitmap loaded from a file keeps that file locked, so an
                                // in-memory copy is kept and the file bitmap is disposed, letting
                                // the delete in the finally succeed.
                                _cachedAlbumArt = new Bitmap(fileArt);
                            }
                        }
                        finally
                        {
                            File.Delete(imageLocation);
                        }
                    }
                    else
                    {
                        _cachedAlbumArt = null;
                    }
                }
                return _cachedAlbumArt;
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't get iTunes album art: {0}", e);
            }
            return null;
        }
        public override bool TogglePlay()
        {
            try
            {
                _iTunesApp.PlayPause();
                return true;
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't execute PlayPause on iTunes: {0}", e);
            }
            return false;
        }
        public override bool SkipNext()
        {
            try
            {
                _iTunesApp.NextTrack();
                return true;
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't execute NextTrack on iTunes: {0}", e);
            }
            return false;
        }
        public override bool SkipPrevious()
        {
            try
            {
                _iTunesApp.PreviousTrack();
                return true;
            }
            catch (Exception e)
            {
                Logger.Write("Couldn't execute PreviousTrack on iTunes: {0}", e);
            }
            return false;
        }

        #region Cleanup code

        // Public implementation of Dispose pattern callable by consumers. 
        public override void Dispose()
        {
            // Native cleanup runs first and disposes the timer, so polling stops before the COM
            // object is released below.
            CleanUpNativeResources();
            CleanUpManagedResources();
            GC.SuppressFinalize(this);           
        }

        protected virtual void CleanUpManagedResources()
        {
            // ReleaseComObject drops this wrapper's reference to the iTunes object.
            if (_iTunesApp != null)
                Marshal.ReleaseComObject(_iTunesApp);
            _iTunesApp = null;
        }
        protected virtual void CleanUpNativeResources()
        {
            if (_cachedAlbumArt != null)
            {
                _cachedAlbumArt.Dispose();
                _cachedAlbumArt = null;
            }
            if (_metaCheckTimer != null)
            {
                _metaCheckTimer.Dispose();
                _metaCheckTimer = null;
            }
        }
        /// <summary>
        /// The finalizer frees only the image and the timer; the COM object is left to its runtime
        /// wrapper.
        /// </summary>
        ~iTunesScriptInterface()
        {
            CleanUpNativeResources();
        }

        #endregion
    }
}
