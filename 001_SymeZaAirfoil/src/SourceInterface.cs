/*
 * Serves a remote client's requests about audio sources. GetAvailableSources builds lists of
 * recent apps, running apps, capture devices and system audio, each entry with a name, an
 * identifier and an optional base64 PNG icon. SetAudioSource resolves an identifier and group name
 * back to a source and publishes it on AudioSourceChangedEvent. The class also subscribes to that
 * event, so its own _activeSource follows every change, whoever publishes it, and
 * ExecuteRemoteCommand forwards commands to whichever source is current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SymeZa.Hijacker;
using SymeZa.SlipstreamRemote;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SymeZa.Airfoil
{
    class SourceInterface : ISourceInterface
    {
        Settings _appSettings;
        IEventAggregator _eventAggregator;
        /// <summary>
        /// Null until the first AudioSourceChangedEvent arrives. Until then ExecuteRemoteCommand
        /// returns false.
        /// </summary>
        private AudioSource _activeSource;
        private RecentSourceController _recentSourcesController;
        public SourceInterface(Settings settings, IEventAggregator eventAggregator)
        {
            _appSettings = settings;
            _recentSourcesController = new RecentSourceController(_appSettings);
            _eventAggregator = eventAggregator;
            // Because this class both subscribes to and publishes this event, a successful
            // SetAudioSource updates _activeSource through this handler, not by direct assignment.
            _eventAggregator.GetEvent<AudioSourceChangedEvent>().Subscribe(OnAudioSourceChanged);
        }
        
        void OnAudioSourceChanged(AudioSource theSource)
        {
            _activeSource = theSource;
        }

        /// <summary>
        /// Non-application entries in the recent list are skipped, so the result can be shorter
        /// than the stored list. Each entry is keyed by the application's file name.
        /// </summary>
        List<SSRSourceDictionary> GetRecentSources(int requestedIconSize)
        {
            List<SSRSourceDictionary> sources = new List<SSRSourceDictionary>();
            foreach (AudioSource source in _recentSourcesController.GetRecentSources()) {
                if (source is ApplicationAudioSource) {
                    ApplicationAudioSource application = source as ApplicationAudioSource;

                    SSRSourceDictionary dict = new SSRSourceDictionary();
                    dict.FriendlyName = application.FriendlyName;
                    dict.Identifier = application.FileName;

                    // When no icon is available, Icon is left unset and the entry is still added.
                    var bmpImage = application.IconOfSize(requestedIconSize);
                    if (bmpImage != null) {
                        using (var stream = new MemoryStream()) {
                            // Re-encodes the bitmap as PNG in memory, then base64, so the icon can
                            // travel as plain text inside the dictionary.
                            bmpImage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            dict.Icon = Convert.ToBase64String(stream.ToArray());
                        }
                    }
                    sources.Add(dict);
                }
            }      
            return sources;
        }

        List<SSRSourceDictionary> GetRunningSources(int requestedIconSize) {
            List<SSRSourceDictionary> sources = new List<SSRSourceDictionary>();
            foreach (ApplicationAudioSource source in ApplicationAudioSource.RunningSources()) {            
                SSRSourceDictionary dict = new SSRSourceDictionary();
                dict.FriendlyName = source.FriendlyName;
                dict.Identifier = source.FileName;

                var bmpImage = source.IconOfSize(requestedIconSize);
                if (bmpImage != null) {
                    using (var stream = new MemoryStream()) {
                        bmpImage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        dict.Icon = Convert.ToBase64String(stream.ToArray());
                    }
                }
                sources.Add(dict);
            }      
            return sources;
        }

        List<SSRSourceDictionary> GetDeviceSources(int requestedIconSize) {
            List<SSRSourceDictionary> sources = new List<SSRSourceDictionary>();
            // Capture devices whose friendly name contains any of the three substrings below are
            // left out, so those endpoints never reach the client. The match is ordinal and
            // case-sensitive.
            foreach (DeviceAudioSource theDevice in DeviceAudioSource.AvailableCaptureDevices()) {
                // Filter out Audio Hijack Pro's and Airfoil's capture endpoints
                if (theDevice.FriendlyName.Contains("VB-Audio Virtual Cable"))
                    continue;
                if (theDevice.FriendlyName.Contains("Primary Sound Capture Driver"))
                    continue;
                if (theDevice.FriendlyName.Contains("System Audio Driver"))
                    continue;

                SSRSourceDictionary dict = new SSRSourceDictionary();
                dict.FriendlyName = theDevice.FriendlyName;
                // Device entries use DeviceID as their identifier, not the friendly name.
                dict.Identifier = theDevice.DeviceID;

                var bmpImage = theDevice.IconOfSize(requestedIconSize); 
                if (bmpImage != null) {
                    using (var stream = new MemoryStream()) {
                        bmpImage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        dict.Icon = Convert.ToBase64String(stream.ToArray());
                    }
                }

                sources.Add(dict);
            }      
            return sources;
        }

        /// <summary>
        /// Always returns exactly one entry, with the fixed identifier "windows.systemaudio".
        /// </summary>
        List<SSRSourceDictionary> GetSystemAudioSources(int requestedIconSize) {
            List<SSRSourceDictionary> sources = new List<SSRSourceDictionary>(); 
         
            // Add in our "System Audio" sources
            var systemAudio = new SystemAudioDevice(null);
            SSRSourceDictionary dict = new SSRSourceDictionary();
            dict.FriendlyName = systemAudio.FriendlyName;
            dict.Identifier = "windows.systemaudio";

            var bmpImage = systemAudio.IconOfSize(requestedIconSize);
            if (bmpImage != null) {
                using (var stream = new MemoryStream()) {
                    bmpImage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    dict.Icon = Convert.ToBase64String(stream.ToArray());
                }
            }
            sources.Add(dict);               

            return sources;
        }

        /// <summary>
        /// The four keys here are the same strings FindSource accepts as its type argument, so a
        /// client can send back the group name it received.
        /// </summary>
        public Dictionary<string, List<SSRSourceDictionary>> GetAvailableSources(int requestedIconSize)
        {
            var dict = new Dictionary<string, List<SSRSourceDictionary>>();
            dict["recentApplications"] = GetRecentSources(requestedIconSize);
            dict["runningApplications"] = GetRunningSources(requestedIconSize);
            dict["audioDevices"] = GetDeviceSources(requestedIconSize);
            dict["systemAudio"] = GetSystemAudioSources(requestedIconSize);
            return dict;
        }

        public bool ExecuteRemoteCommand(SSRRemoteCommand command)
        {
            if (_activeSource != null)
                return _activeSource.ExecuteRemoteCommand(command);
            return false;
        }

        /// <summary>
        /// Running applications are matched on FileName, recent applications and devices on ID. An
        /// unknown type returns null, and a null type throws on the Equals call. The "systemAudio"
        /// case ignores the identifier and always builds a new device.
        /// </summary>
        AudioSource FindSource(string identifier, string type)
        {
            if (type.Equals("runningApplications")) {
                foreach (ApplicationAudioSource source in ApplicationAudioSource.RunningSources()) {
                    if (source.FileName.Equals(identifier))
                        return source;
                }
            } else if (type.Equals("recentApplications")) {
 			    // It's possible that these have changed since the last push, so fetch once more
                foreach (ApplicationAudioSource source in _recentSourcesController.GetRecentSources().OfType<ApplicationAudioSource>()) {
                    // OfType drops non-application entries before the cast in the foreach, which
                    // would otherwise throw on them.
                    if (source.ID.Equals(identifier))
                        return source;
                }
            } else if (type.Equals("audioDevices")) {
                foreach (DeviceAudioSource source in DeviceAudioSource.AvailableCaptureDevices()) {
                    if (source.ID.Equals(identifier))
                        return source;
                }
            } else if (type.Equals("systemAudio")) {
                return new SystemAudioDevice(null);
            } 
            return null;
        }

        /// <summary>
        /// Returns false without publishing when no source matches. For example, type
        /// "audioDevices" with an ID that is no longer connected publishes nothing and leaves the
        /// active source unchanged.
        /// </summary>
        public bool SetAudioSource(string identifier, string type)
        {
            AudioSource source = FindSource(identifier, type);
            if (source == null)
                return false;
            _eventAggregator.GetEvent<AudioSourceChangedEvent>().Publish(source);
            return true;
        }
    }
}
