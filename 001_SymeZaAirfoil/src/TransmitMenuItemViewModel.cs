/*
 * Backs one menu row per speaker. The header shows the speaker's name, and IsTransmitting reports
 * whether the speaker is connected. TransmitCommand toggles the connection, connecting a
 * disconnected speaker and disconnecting a connected one. Speaker state events raise
 * IsTransmitting, and a Name change on a speaker group raises Header, so the bound row updates.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SymeZa.AirTunes;

namespace SymeZa.Airfoil
{
    class TransmitMenuItemViewModel : INotifyPropertyChanged
    {
        Speaker _speaker = null;

        public String Header
        {
            get {
                return _speaker.Name;
            }
        }

        public bool IsTransmitting
        {
            // Only the Connected state counts, and every other state reads as not transmitting.
            get { return _speaker.State == ConnectionState.Connected; }
        }

        public string CommandShortcut { get; private set; }

        public Epidermis.DelegateCommand TransmitCommand { get; private set; }

        internal TransmitMenuItemViewModel(Speaker theSpeaker, string shortcutText)
        {
            _speaker = theSpeaker;
            _speaker.SpeakerStateDidChange += OnSpeakerStateChanged;
            CommandShortcut = shortcutText;

            // Only a SpeakerGroup's PropertyChanged is subscribed, so only group renames refresh
            // Header.
            if(_speaker is SpeakerGroup)
            {
                (_speaker as SpeakerGroup).PropertyChanged += OnGroupPropertyChanged;
            }

            TransmitCommand = new Epidermis.DelegateCommand(ExecuteTransmitCommand);
        }

        void OnSpeakerStateChanged(object sender, ConnectionStateDidChangeEventArgs e)
        {
            NotifyPropertyChanged("IsTransmitting");
        }

        void OnGroupPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "Name")
            {
                NotifyPropertyChanged("Header");
            }
        }

        void ExecuteTransmitCommand(object context)
        {
            if (_speaker == null)
            {
                return;
            }

            // In any state other than Connected or Disconnected, the command does nothing.
            if (_speaker.State == ConnectionState.Connected)
            {
                _speaker.Disconnect();
            }
            else if (_speaker.State == ConnectionState.Disconnected)
            {
                _speaker.Connect(false);
            }
        }

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
