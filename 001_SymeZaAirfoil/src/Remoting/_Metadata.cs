/*
 * Exposes one SourceController to COM clients as IMetadata. Text fields pass straight through, and
 * images are returned as base64-encoded PNG strings. With a null controller IsValid is false, and
 * every query returns false or null instead of touching the controller. ExecuteRemoteCommand maps
 * three fixed command strings onto SSRRemoteCommand values.
 */
using SymeZa.SlipstreamRemote;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SymeZa.Airfoil.Remoting
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class _Metadata : IMetadata
    {
        private SourceController _theController;

        internal _Metadata(SourceController theController)
        {
            _theController = theController;
        }

        public bool ProvidesTrackMetadata() {
            if (_theController == null)
                return false;
            return _theController.ProvidesTrackMetadata;
        }
        public bool SupportsRemoteControl() {
            if (_theController == null)
                return false;
            return _theController.SupportsRemoteControl;
        }
        /// <summary>
        /// Matching is exact and case-sensitive. Any string other than the three names returns
        /// false without calling the controller.
        /// </summary>
        public bool ExecuteRemoteCommand(string command) {
            if (_theController == null)
                return false;
            if (command.Equals("PlayPause"))
                return _theController.ExecuteRemoteCommand(SSRRemoteCommand.PlayPause);
            if (command.Equals("NextTrack"))
                return _theController.ExecuteRemoteCommand(SSRRemoteCommand.NextTrack);
            if (command.Equals("PreviousTrack"))
                return _theController.ExecuteRemoteCommand(SSRRemoteCommand.PreviousTrack);
            return false;
        }
        public string Title() {
            if (_theController == null)
                return null;
            return _theController.Title;
        }
        public string Album() {
            if (_theController == null)
                return null;
            return _theController.Album;
        }
        public string Artist() {
            if (_theController == null)
                return null;
            return _theController.Artist;
        }
        public string SourceName() {
            if (_theController == null)
                return null;
            return _theController.SourceName;
        }
        public string AlbumArtBase64() {
            if (_theController == null)
                return null;

            // Falls back to the machine image when there is no album art; if both are null, the
            // method returns null.
            System.Drawing.Image theImage = _theController.AlbumArt;
            if (theImage == null)
                theImage = _theController.MachineImage;

            if (theImage != null) {
                try {
                    // The image is re-encoded as PNG whatever its original format, then the bytes
                    // are base64-encoded, four characters per three bytes (a 300-byte PNG gives
                    // 400 characters).
                    MemoryStream theStream = new MemoryStream();
                    theImage.Save(theStream, System.Drawing.Imaging.ImageFormat.Png);
                    string b64 = Convert.ToBase64String(theStream.ToArray());
                    theStream.Close();
                    theStream = null;
                    
                    return b64;
                } catch (System.Exception e) {
                    // Any failure while saving or encoding is logged and ends in a null return, so
                    // a client sees the same result as when there is no image.
                    Logger.SharedLogger.Write("Exception converting album art to base64 for COM: {0}", e);
                }
            }
            return null;
        }
        public string SourceIconBase64() {
            if (_theController == null)
                return null;
            
            System.Drawing.Image theImage = _theController.SourceIcon;

            if (theImage != null) {
                try {
                    MemoryStream theStream = new MemoryStream();
                    theImage.Save(theStream, System.Drawing.Imaging.ImageFormat.Png);
                    string b64 = Convert.ToBase64String(theStream.ToArray());
                    theStream.Close();
                    theStream = null;
                    
                    return b64;
                } catch (System.Exception e) {
                    Logger.SharedLogger.Write("Exception converting source icon to base64 for COM: {0}", e);
                }
            }
            return null;
        }
        public bool IsValid() { return (_theController != null); }
    }
};
