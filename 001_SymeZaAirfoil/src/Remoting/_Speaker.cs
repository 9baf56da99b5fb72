/*
 * Wraps one AirTunes speaker for COM clients as ISpeaker. Reads and volume go straight to the
 * speaker, while connects go through the SpeakersController. After SpeakerDidRemove clears the
 * reference, IsValid is false. From then on every member returns null, false or 0, or does
 * nothing, so a client holding a stale wrapper never reaches the removed speaker. Connect and
 * disconnect errors are swallowed, leaving Connected as the only way to see the result.
 */
using System;
using System.Runtime.InteropServices;

namespace SymeZa.Airfoil.Remoting
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class _Speaker : ISpeaker
    {
        SymeZa.AirTunes.Speaker _speaker;
        private SpeakersController _speakersController;

        internal _Speaker(SymeZa.AirTunes.Speaker speaker, SpeakersController controller)
        {
            _speakersController = controller;
            _speaker = speaker;
        }

        /// <summary>
        /// Once this runs it cannot be undone; the wrapper stays invalid for good.
        /// </summary>
        internal void SpeakerDidRemove()
        {
            _speaker = null;
        }

        public bool IsValid()
        {
            return (_speaker != null);
        }
        public string Name()
        {
            if (_speaker == null) {
                return null;
            }
            return _speaker.Name;
        }
        public string Id() // Device proximate mac address, unique identifier
        {
            if (_speaker == null) {
                return null;
            }
            return _speaker.MacAddress;
        }
        public bool Connected()
        {
            if (_speaker == null)
            {
                return false;
            }
            // Only the Active state counts as connected; every other state reports false.
            return 
            (
                _speaker.State == AirTunes.SpeakerState.Active
            );
        }
        public float Volume()
        {
            if (_speaker == null) {
                return 0.0f;
            }
            return _speaker.Volume; 
        }
        public void SetVolume(float volume)
        {
            if (_speaker == null) {
                return;
            }
            _speaker.Volume = volume;
        }
        public bool RequiresPassword()
        {
            if (_speaker == null) {
                return false;
            }
            // Only UserAndPassword authorization reports true; every other authorization type
            // reports false.
            return _speaker.AuthorizationType == AirTunes.SpeakerAuthorizationType.UserAndPassword;
        }
        public void Connect()
        {
            if (_speaker == null) {
                return;
            }
            try {
                // A null password is passed here; ConnectWithPassword is the same call with the
                // client's password.
                _speakersController.ConnectSpeaker(_speaker, null);
            } catch {
            }
        }
        public void ConnectWithPassword(string password)
        {
            if (_speaker == null) {
                return;
            }
            try {
                _speakersController.ConnectSpeaker(_speaker, password);
            } catch {
            }
        }
        public void Disconnect()
        {
            if (_speaker == null) {
                return;
            }
            try {
                _speaker.Disconnect();
            } catch (Exception) {}
        }
    }
}
