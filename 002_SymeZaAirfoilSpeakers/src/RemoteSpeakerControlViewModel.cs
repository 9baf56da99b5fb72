using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SymeZa.Epidermis;
using SymeZa.SlipstreamRemote;

namespace SymeZa.AirfoilSpeakers
{
	/// <summary>
	/// One of the sender's speakers: its name, whether the sender transmits to it, and its volume.
	/// Connecting, disconnecting and volume changes go to the sender through the SSR source, and
	/// the sender's notifications about this speaker come back as property changes.
	/// </summary>
	class RemoteSpeakerControlViewModel : INotifyPropertyChanged, IDisposable
	{
		SSRSpeakerDictionary _speaker;
		SSRSource _theSource;

		public string Name { get { return _speaker.Name; } }

		public bool IsConnected { get { return _speaker.Connected; } }

		/// <summary>
		/// Setting it asks the sender for the new volume (0 to 1).
		/// </summary>
		public float Volume
		{
			get { return _speaker.Volume; }
			set {
				_speaker.Volume = value;
				_theSource.SetSpeakerVolume(_speaker, value);
				NotifyPropertyChanged("Volume");
			}
		}

		/// <summary>
		/// Asks the sender to connect the speaker when it is disconnected, and to disconnect it
		/// otherwise; IsConnected changes when the sender says so.
		/// </summary>
		public DelegateCommand TransmitCommand { get; private set; }

		public RemoteSpeakerControlViewModel(SSRSpeakerDictionary speaker, SSRSource theSource)
		{
			_speaker = speaker;
			_theSource = theSource;

			TransmitCommand = new DelegateCommand(ExecuteTransmitCommand);

			_theSource.ConnectivityChanged += OnConnectivityChanged;
			_theSource.VolumeChanged += OnVolumeChanged;
		}

		void ExecuteTransmitCommand(object context)
		{
			if (IsConnected) {
				_theSource.DisconnectSpeaker(_speaker);
			} else {
				_theSource.ConnectToSpeaker(_speaker);
			}
		}

		bool IsThisSpeaker(RemoteSpeakerEventArgs e)
		{
			return e.Speaker != null && e.Speaker.LongIdentifier == _speaker.LongIdentifier;
		}

		void OnConnectivityChanged(object sender, RemoteSpeakerEventArgs e)
		{
			if (IsThisSpeaker(e)) {
				_speaker.Connected = e.Speaker.Connected;
				NotifyPropertyChanged("IsConnected");
			}
		}

		void OnVolumeChanged(object sender, RemoteSpeakerEventArgs e)
		{
			if (IsThisSpeaker(e)) {
				_speaker.Volume = e.Speaker.Volume;
				NotifyPropertyChanged("Volume");
			}
		}

		public void Dispose()
		{
			_theSource.ConnectivityChanged -= OnConnectivityChanged;
			_theSource.VolumeChanged -= OnVolumeChanged;
		}

		#region INotifyProperty

		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if(PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}
}
