/*
 * View model for the audio controls. It mirrors an AudioController's Volume in both directions:
 * setting Volume here writes to the controller, and the controller's Volume notifications refresh
 * the cached value and raise Volume again. Mute is done by setting the volume to zero and
 * remembering the previous level. IsMuted is kept only here and is never derived from the volume.
 */
using SymeZa.Epidermis;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SymeZa.AirfoilSpeakers
{
	internal class AudioControlsViewModel : INotifyPropertyChanged
	{
		AudioController _audioController;
		internal AudioControlsViewModel(AudioController audioController)
		{
			
			_audioController = audioController;
			_volume = audioController.Volume;
			_audioController.PropertyChanged += OnAudioControlPropertyChanged;
			ToggleMuteCommand = new DelegateCommand(ToggleMuteCommandExecuted);
		}

		void OnAudioControlPropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Volume") {
				// The field is assigned directly, not through the Volume setter, so the value just
				// read from the controller is not written back to it.
				this._volume = _audioController.Volume;
				this.NotifyPropertyChanged("Volume");
			}
		}
		
		bool _isMuted;
		public bool IsMuted {
			get {
				return _isMuted;
			}
			set {
				_isMuted = value;
				NotifyPropertyChanged("IsMuted");
			}
		}

		float _preMuteVolume;
		public DelegateCommand ToggleMuteCommand { get; private set; }

		/// <summary>
		/// Example: with Volume 0.6, muting stores 0.6 in _preMuteVolume and sets Volume to 0.
		/// Toggling again restores 0.6. The volume changes before IsMuted flips, so listeners see
		/// the new volume first.
		/// </summary>
		void ToggleMuteCommandExecuted (object context) {
			
			if (IsMuted == true) {
				this.Volume = _preMuteVolume;
			} else {
				_preMuteVolume = this.Volume;
				this.Volume = 0;
			}
			IsMuted = !IsMuted;

		}

		float _volume;
		public float Volume
		{
			get {
				return _volume;
			}
			set {
				_volume = value;
				_audioController.Volume = _volume;
				NotifyPropertyChanged("Volume");
			}
		}
		
		#region INotifyPropertyChanged Members
		
		/// <summary>
		/// Standard PropertyChanged event
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		
		/// <summary>
		/// notifies the world that this property has changed
		/// </summary>
		/// <param name="propertyName">name of property which changed</param>
		public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		
		#endregion
	}
}
