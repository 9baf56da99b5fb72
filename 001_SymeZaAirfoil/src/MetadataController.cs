/*
 * Supplies track and source metadata and images to IMetadataProvider consumers, taken from the
 * source named by the last AudioSourceChangedEvent. The desktop image, badged image, source icon
 * and app icon are cached in byte fields. A source change clears the badged image and the source
 * icon, while the desktop image and app icon are kept for the object's lifetime. Most getters log
 * an exception and return an empty array or string instead. MetadataDidUpdate fires on every
 * source change and whenever the current source reports updated metadata.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Drawing.Imaging;
using System.IO;

using SymeZa.SlipstreamRemote;
using SymeZa.Hijacker;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.Epidermis;
using ImageConverter = SymeZa.Epidermis.ImageConverter;

namespace SymeZa.Airfoil
{
    class MetadataController : IMetadataProvider
    {
        /// <summary>
        /// Built once and never cleared, unlike the source-dependent images.
        /// </summary>
        private byte[] _machineImage;
        private byte[] _badgedMachineImage;
        private byte[] _sourceIcon;
        private byte[] _mainAppIcon;
        private IEventAggregator _eventAggregator;
        private AudioSource _currentAudioSource;
        private Settings _appSettings;

        #region Implementation of IMetadataProvider

        public event EventHandler MetadataDidUpdate;

        public void OnMetadataDidUpdate(object sender, EventArgs e)
        {
            if (MetadataDidUpdate != null)
            {
                MetadataDidUpdate(sender, e);
            }
        }

        public byte[] MachineImage
        {
            get
            {
                // A failure caches an empty array, so a failed capture is not retried on later
                // reads.
                if (_machineImage == null)
                {
                    try
                    {
                        Bitmap machineImage = DesktopImage.GetDisplayImage();
                        System.Drawing.ImageConverter converter = new System.Drawing.ImageConverter();
                        // System.Drawing.ImageConverter turns the bitmap into its encoded bytes.
                        _machineImage = (Byte[])converter.ConvertTo(machineImage, typeof(Byte[]));
                    }
                    catch (Exception e)
                    {
                        Logger.Write("Exception while generating machine image: {0}", e);
                        _machineImage = new Byte[] { };
                    }
                }
                return _machineImage;
            }
        }

        public byte[] BadgedMachineImage
        {
            get
            {
                // Renders the desktop image with the current source's image as a badge and encodes
                // it as PNG. With no source, the field is returned as it is. A failure stores an
                // empty array that is returned until the next source change clears it.
                if (_badgedMachineImage == null && _currentAudioSource != null)
                {
                    try
                    {
                        Image badgedMachineImage = DesktopImage.GetDisplayImage(_currentAudioSource.SourceImage);
                        using (MemoryStream memory = new MemoryStream())
                        {
                            badgedMachineImage.Save(memory, ImageFormat.Png);

                            return memory.ToArray();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write("Exception while generating badged machine image: {0}", e);
                        _badgedMachineImage = new Byte[] { };
                    }
                }
                return _badgedMachineImage;
            }
        }

        public byte[] SourceIcon
        {
            get
            {
                if (_sourceIcon == null && _currentAudioSource != null)
                {
                    try
                    {
                        // A source without an icon caches an empty array, so the check is not
                        // repeated until the source changes.
                        if (_currentAudioSource.SourceIcon == null)
                        {
                            _sourceIcon = new Byte[] { };
                        }
                        else
                        {
                            // The shared converter encodes the icon as a Base64 string, which is
                            // decoded back to raw bytes here.
                            string pictBase64 = SymeZa.Epidermis.ImageConverter.Base64StringFromIcon(_currentAudioSource.SourceIcon);
                            _sourceIcon = Convert.FromBase64String(pictBase64);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write("Exception while generating source icon: {0}", e);
                        _sourceIcon = new Byte[] { };
                    }
                }
                return _sourceIcon;
            }
        }

        public string MainAppLabel { get; private set; }

        public byte[] MainAppIcon
        {
            get
            {
                // Built once. If loading fails, an empty array is cached and returned from then
                // on.
                if (_mainAppIcon == null)
                {
                    try
                    {
                        _mainAppIcon = PackedMainAppIcon();
                    }
                    catch (Exception e)
                    {
                        Logger.Write("Exception while generating source icon: {0}", e);
                        _mainAppIcon = new Byte[] { };
                    }
                }
                return _mainAppIcon;
            }
        }

        /// <summary>
        /// Apart from MainAppIcon, whose catch then also holds where WPF can't be loaded (Mono).
        /// </summary>
        static byte[] PackedMainAppIcon()
        {
            // The pack URI names the PNG embedded as a resource in the Airfoil assembly.
            var iconURI = new Uri("pack://application:,,,/Airfoil;component/Resources/Images/af_icon.png");
            var iconImage = new System.Windows.Media.Imaging.BitmapImage(iconURI);
            if (iconImage == null)
            {
                return new Byte[] { };
            }
            else
            {
                return ImageConverter.ImageDataFromBitmap(iconImage);
            }
        }

        /// <summary>
        /// Not cached. Each call asks the source for an icon of the requested size and converts it.
        /// No source, no icon of that size, or an error returns an empty array.
        /// </summary>
        public byte[] GetSourceImage(int requestedSize)
        {
            try
            {
                if (_currentAudioSource == null)
                {
                    return new byte[] { };
                }
                Bitmap image = _currentAudioSource.IconOfSize(requestedSize);
                if (image == null)
                {
                    return new byte[] { };
                }
                System.Drawing.ImageConverter converter = new System.Drawing.ImageConverter();

                return (Byte[])converter.ConvertTo(image, typeof(Byte[]));
            }
            catch (Exception e)
            {
                Logger.Write("Exception while generating source image: {0}", e);
                return new Byte[] { };
            }
        }

        public byte[] AlbumArt
        {
            get
            {
                // Re-encoded as PNG on every read. No source, no art, or a failure all give an
                // empty array.
                if (_currentAudioSource != null)
                {
                    try
                    {
                        Image pict = _currentAudioSource.AlbumArt;
                        if (pict != null)
                        {
                            using (MemoryStream memory = new MemoryStream())
                            {
                                pict.Save(memory, ImageFormat.Png);

                                return memory.ToArray();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write("Exception while generating source image: {0}", e);
                    }
                }
                return new Byte[] { };
            }
        }

        public string Title
        {
            get
            {
                // Title, Album and Artist pass the source's value through. They fall back to an
                // empty string when there is no source or the source throws.
                try
                {
                    if (_currentAudioSource != null)
                    {
                        return _currentAudioSource.TrackTitle;
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("Exception getting track title {0}", e);
                }
                return "";
            }
        }

        public string Album
        {
            get
            {
                try
                {
                    if (_currentAudioSource != null)
                    {
                        return _currentAudioSource.AlbumName;
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("Exception getting album name {0}", e);
                }
                return "";
            }
        }

        public string Artist
        {
            get
            {
                try
                {
                    if (_currentAudioSource != null)
                    {
                        return _currentAudioSource.ArtistName;
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("Exception getting artist name {0}", e);
                }
                return "";
            }
        }

        public string SourceID { get; private set; }

        public string SourceName
        {
            get
            {
                if (_currentAudioSource != null)
                {
                    return _currentAudioSource.FriendlyName;
                }
                // Returned when no source is selected; otherwise the source's friendly name is
                // returned.
                return "No Source Selected";
            }
        }

        public bool SupportsRemoteControl
        {
            get
            {
                // All three must hold. For example, a source that supports remote control still
                // gives false when the user setting Allow_Remote_Control is off.
                return (_currentAudioSource != null && _currentAudioSource.SupportsRemoteControl && _appSettings.Allow_Remote_Control);
            }
        }

        public bool ProvidesTrackMetadata
        {
            get
            {
                return (_currentAudioSource != null && _currentAudioSource.ProvidesTrackMetadata);
            }
        }
        #endregion

        public MetadataController(IEventAggregator eventAggregator, Settings appSettings)
        {
            _appSettings = appSettings;
            // The label is fixed; only the images and track data depend on the source.
            MainAppLabel = "Airfoil";

            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<AudioSourceChangedEvent>().Subscribe(OnAudioSourceChanged);
        }

        void OnAudioSourceChanged(AudioSource theSource)
        {
            // Unsubscribing from the old source first stops its later metadata updates from
            // reaching listeners after the switch.
            if (_currentAudioSource != null)
            {
                _currentAudioSource.MetadataUpdated -= NotifyMetadataUpdated;
            }

            _currentAudioSource = theSource;

            // We saved these, but they've gone stale
            _badgedMachineImage = null;
            _sourceIcon = null;

            if (_currentAudioSource != null)
            {
                _currentAudioSource.MetadataUpdated += NotifyMetadataUpdated;
            }

            // Listeners are told even when the new source is null, so they refresh to the empty
            // values and the no-source name.
            NotifyMetadataUpdated(this, new EventArgs());
        }

        void NotifyMetadataUpdated(object sender, EventArgs e)
        {
            // Copied to a local before the null check, so an unsubscribe between the check and the
            // call cannot cause a null invocation.
            EventHandler handler = MetadataDidUpdate;

            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
