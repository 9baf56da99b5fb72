/*
 * Supplies the preferences window bindings: the settings, the DirectSound output devices, the
 * current audio provider and the start-at-login flag. The provider is first taken from the
 * controller, then replaced and announced whenever a provider-change event arrives. When
 * constructed, it lists the devices once. If the saved output device is not among them, the
 * setting falls back to the first device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Microsoft.Practices.Prism.PubSubEvents;
using NAudio.Wave;
using SymeZa.AirfoilSpeakers.Utilities;

namespace SymeZa.AirfoilSpeakers {
	class PreferencesWindowViewModel : INotifyPropertyChanged {
		AudioProvider _currentProvider;

		//**********************************************************************
		// †Init
		//**********************************************************************
		internal PreferencesWindowViewModel(Settings appSettings, AudioController audioController, IEventAggregator eventAggregator) {
			AppSettings = appSettings;
			// No thread option is passed, so the handler runs on the publisher's thread.
			eventAggregator.GetEvent<AudioProviderChangedEvent>().Subscribe(delegate(AudioProvider provider) { CurrentProvider = provider; });
			CurrentProvider = audioController.CurrentProvider;

			// Load our list of output devices.
			LoadOutputDevices();
		}
		
		//**********************************************************************
		// †LoadOutputDevices
		//**********************************************************************
		void LoadOutputDevices() {
			// Enumerated once per view model, so devices that appear later show up only in a new
			// window.
			OutputDevices = DirectSoundOut.Devices;

			foreach (DirectSoundDeviceInfo device in OutputDevices) {
				// Returns as soon as the saved GUID matches a device, leaving the setting
				// unchanged.
				if (device.Guid.Equals(AppSettings.OutputDevice)) {
					return;
				}
			}

			// Reached only when nothing matched. First throws InvalidOperationException if no
			// devices are enumerated.
			AppSettings.OutputDevice = OutputDevices.First().Guid;
		}


		//********************************************************************
		// Public properties
		//********************************************************************
		public Settings AppSettings {get; private set;}

		public IEnumerable<DirectSoundDeviceInfo> OutputDevices {get; private set;}


		public AudioProvider CurrentProvider {
			get { return _currentProvider; }
			set {
				_currentProvider = value;
				NotifyPropertyChanged(nameof(CurrentProvider));
			}
		}

		public bool StartAtLogin {
			// There is no backing field, so each read reports the live auto-start state instead of
			// a cached value.
			get { return AutoStart.Current.WillAutoStart; }
			set {
				AutoStart.Current.WillAutoStart = value;
				NotifyPropertyChanged(nameof(StartAtLogin));
			}
		}

		//********************************************************************
		// NotifyPropertyChanged
		//********************************************************************
		public event PropertyChangedEventHandler PropertyChanged;

		public void NotifyPropertyChanged([CallerMemberName] string propertyName = null) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
