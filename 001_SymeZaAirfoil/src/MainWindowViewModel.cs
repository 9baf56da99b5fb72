/*
 * Backs the main window by turning menu and button commands into speaker-cabinet calls or
 * event-aggregator publishes, and by mirroring outside state into bindable properties. Effects,
 * audio-source and well-formedness changes arrive through events and set EffectsAreActive,
 * DisableLinkVolume and IsTrialMode, and each of these raises PropertyChanged. When the cabinet
 * adds or removes a speaker, the transmit menu is rebuilt on the UI thread. During that rebuild
 * the view's key bindings are cleared and re-added through the two callbacks, so the Ctrl+number
 * shortcuts follow the menu order.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.AirTunes;
using SymeZa.Epidermis;
using SymeZa.Neurotransmitter;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SymeZa.Hijacker;

namespace SymeZa.Airfoil
{
	class MainWindowViewModel : INotifyPropertyChanged
	{
		IEventAggregator _eventAggregator;
		SpeakerCabinet _speakers;
		/// <summary>
		/// Supplied by the view and called once per menu item during a rebuild to register its
		/// Ctrl+number binding; when null, the menu is still built but no shortcuts are added.
		/// </summary>
		Action<KeyBinding> _addKeyBindingCallback;
		/// <summary>
		/// Called at the start of every rebuild so shortcuts from the previous speaker list do not
		/// survive; may be null.
		/// </summary>
		Action _clearKeyBindingsCallback;

		/// <summary>
		/// Changed only by the mute command; this copy is the source of truth that MuteChangedEvent
		/// announces, and it is not read back from the speakers.
		/// </summary>
		bool _isVolumeMuted;
		public bool IsVolumeMuted
		{
			get { return _isVolumeMuted; }
			private set {
				_isVolumeMuted = value;
				NotifyPropertyChanged("IsVolumeMuted");
			}
		}

		/// <summary>
		/// True while the current audio source is a system audio device; LinkVolumeCommandExecuted
		/// then ignores the toggle.
		/// </summary>
		bool _disableLinkVolume;
		public bool DisableLinkVolume
		{
			get { return _disableLinkVolume; }
			private set {
				_disableLinkVolume = value;
				NotifyPropertyChanged("DisableLinkVolume");
			}
		}

		public Settings AppSettings { get; private set; }

		public ObservableCollection<TransmitMenuItemViewModel> TransmitMenuItems { get; private set; }

		bool _effectsAreActive;
		public bool EffectsAreActive
		{
			get { return _effectsAreActive; }
			set {
				_effectsAreActive = value;
				this.NotifyPropertyChanged("EffectsAreActive");
			}
		}

		bool _isTrialMode;
		/// <summary>
		/// Set only through CheckBypass, and true whenever the defaults manager reports anything
		/// other than IsAllgood.
		/// </summary>
		public bool IsTrialMode
		{
			get { return _isTrialMode; }
			set {
				_isTrialMode = value;
				this.NotifyPropertyChanged("IsTrialMode");
			}
		}

		public DelegateCommand MuteVolumeCommand { get; private set; }

		public DelegateCommand DisconnectAllSpeakersCommand { get; private set; }

		public DelegateCommand RaiseVolumeCommand { get; private set; }

		public DelegateCommand LowerVolumeCommand { get; private set; }

		public DelegateCommand ShowEffectsWindowCommand { get; private set; }

		public DelegateCommand ShowPreferencesWindowCommand { get; private set; }

		public DelegateCommand ShowLicenseWindowCommand { get; private set; }

		public DelegateCommand ShowNetworkWindowCommand { get; private set; }

		public DelegateCommand QuitApplicationCommand { get; private set; }

		public DelegateCommand LinkVolumeCommand { get; private set; }

		public DelegateCommand ShowHelpCommand { get; private set; }

		public DelegateCommand ContactSupportCommand { get; private set; }

		public DelegateCommand OpenRAHomePageCommand { get; private set; }

		public DelegateCommand CheckForUpdatesCommand { get; private set; }

		public DelegateCommand CheckDevNewsCommand { get; private set; }

		public DelegateCommand ShowAboutWindowCommand { get; private set; }

		public DelegateCommand PurchaseAirfoilCommand { get; private set; }

		public DelegateCommand TrialModeCommand { get; private set; }

		/// <summary>
		/// Held for the whole transmit-menu rebuild, covering the clear, the callbacks and the
		/// adds.
		/// </summary>
		object _transmitMenuLock = new object();

		public MainWindowViewModel(Settings settings, IEventAggregator eventAggregator, SpeakerCabinet speakers, Action clearKeyBindingsCallback, Action<KeyBinding> addKeyBindingCallback, bool hasActiveEffects)
		{
			AppSettings = settings;
			TransmitMenuItems = new ObservableCollection<TransmitMenuItemViewModel>();

			_clearKeyBindingsCallback = clearKeyBindingsCallback;
			_addKeyBindingCallback = addKeyBindingCallback;
			_eventAggregator = eventAggregator;

			// Subscribed before the initial assignment below, so a value that arrives in between
			// is overwritten by hasActiveEffects.
			_eventAggregator.GetEvent<EffectsChangedEvent>().Subscribe(b => EffectsAreActive = b);
			_eventAggregator.GetEvent<AudioSourceChangedEvent>().Subscribe(OnAudioSourceChanged);

			EffectsAreActive = hasActiveEffects;

			_speakers = speakers;
			// The menu is not built here; it stays empty until the cabinet first raises an add or
			// remove.
			_speakers.DidAddSpeaker += OnSpeakerAdded;
			_speakers.DidRemoveSpeaker += OnSpeakerRemoved;

			MuteVolumeCommand = new DelegateCommand(MuteVolumeCommandExecuted);
			DisconnectAllSpeakersCommand = new DelegateCommand(x => _speakers.DisconnectAll());
			RaiseVolumeCommand = new DelegateCommand(x => _speakers.RaiseVolume());
			LowerVolumeCommand = new DelegateCommand(x => _speakers.LowerVolume());
			LinkVolumeCommand = new DelegateCommand(LinkVolumeCommandExecuted);

			ShowEffectsWindowCommand = new DelegateCommand(x => _eventAggregator.GetEvent<ShowEffectsWindowEvent>().Publish(null));
			ShowPreferencesWindowCommand = new DelegateCommand(x => _eventAggregator.GetEvent<ShowPreferencesEvent>().Publish(null));
			ShowLicenseWindowCommand = new DelegateCommand(ShowLicenseWindowCommandExecuted);
			// Shares the license handler, so Shift also changes what this command publishes.
			TrialModeCommand = new DelegateCommand(ShowLicenseWindowCommandExecuted);
			// Re-evaluates trial mode on each well-formedness change; the CheckBypass call at the
			// end of the constructor covers the state at construction.
			DefaultsManager.SharedManager.WellformednessChanged += (b, e) => { CheckBypass(); };

			ShowNetworkWindowCommand = new DelegateCommand(x => _eventAggregator.GetEvent<ShowNetworkWindowEvent>().Publish(null));
			ShowHelpCommand = new DelegateCommand(x => _eventAggregator.GetEvent<ShowHelpEvent>().Publish(null));
			ContactSupportCommand = new DelegateCommand(x => _eventAggregator.GetEvent<ShowSupportFormEvent>().Publish(null));
			OpenRAHomePageCommand = new DelegateCommand(x => _eventAggregator.GetEvent<OpenRAHomePageEvent>().Publish(null));
			// Publishes false, whereas the support-form path in WindowManager publishes true on
			// the same event.
			CheckForUpdatesCommand  = new DelegateCommand(x => _eventAggregator.GetEvent<CheckForUpdatesEvent>().Publish(false));
			CheckDevNewsCommand = new DelegateCommand(x => _eventAggregator.GetEvent<CheckDevNewsEvent>().Publish(null));
			ShowAboutWindowCommand = new DelegateCommand(x => _eventAggregator.GetEvent<ShowAboutWindowEvent>().Publish(null));
			PurchaseAirfoilCommand = new DelegateCommand(x => _eventAggregator.GetEvent<PurchaseAirfoilEvent>().Publish(null));
			QuitApplicationCommand = new DelegateCommand(x => _eventAggregator.GetEvent<QuitApplicationEvent>().Publish(null));
			CheckBypass();
		}

		/// <summary>
		/// For a system audio device, forces linked volume off in settings and disables the toggle;
		/// for any other source, including null, only re-enables the toggle and leaves the setting
		/// as it is.
		/// </summary>
		void OnAudioSourceChanged(SymeZa.Hijacker.AudioSource theSource)
		{
			//Cannot support volume in system captures
			if (theSource != null && theSource is SymeZa.Hijacker.SystemAudioDevice) {
				this.AppSettings.Audio_LinkVolume = false;
				this.DisableLinkVolume = true;
			} else {
				this.DisableLinkVolume = false;
			}
		}

		/// <summary>
		/// Sets IsTrialMode to the inverse of the check, so IsAllgood gives false and any other
		/// value gives true.
		/// </summary>
		void CheckBypass()
		{
			bool validity = (DefaultsManager.SharedManager.SignalWellFormedness() == SignalWellformedness.IsAllgood);
			this.IsTrialMode = !validity;
		}

		/// <summary>
		/// Modifiers must equal Shift exactly, so Ctrl+Shift publishes false; WindowManager passes
		/// the flag on as the license window's second argument.
		/// </summary>
		void ShowLicenseWindowCommandExecuted(object context)
		{
			//Shift+Click to reset license
			bool overrideDebugging = false;

			if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Shift) {
				overrideDebugging = true;
			}

			_eventAggregator.GetEvent<ShowLicenseWindowEvent>().Publish(overrideDebugging);
		}
			
		/// <summary>
		/// Cabinet events may arrive off the UI thread; Dispatcher.Invoke runs the rebuild
		/// synchronously on it because TransmitMenuItems is bound to the view.
		/// </summary>
		void OnSpeakerRemoved(object sender, SpeakerCabinetEventArgs e)
		{
			System.Windows.Application.Current.Dispatcher.Invoke(RebuildSpeakerMenu);
		}

		void OnSpeakerAdded(object sender, SpeakerCabinetEventArgs e)
		{
			System.Windows.Application.Current.Dispatcher.Invoke(RebuildSpeakerMenu);
		}

		/// <summary>
		/// Rebuilds the whole menu rather than patching it: items and bindings are cleared, the
		/// combined speakers are sorted by their own ordering, and the item at index x gets the
		/// label and shortcut Ctrl+(x+1).
		/// </summary>
		void RebuildSpeakerMenu()
		{
			KeyConverter converter = new KeyConverter();

			lock(_transmitMenuLock) {

				TransmitMenuItems.Clear();

				if (_clearKeyBindingsCallback != null)
					_clearKeyBindingsCallback();

				Speaker[] sortedSpeakers = _speakers.CombinedSpeakers;
				Array.Sort(sortedSpeakers);

				for (int x = 0; x < sortedSpeakers.Length; x++) {
					var viewModel = new TransmitMenuItemViewModel(sortedSpeakers[x], string.Format("Ctrl+{0}", x +1));
					this.TransmitMenuItems.Add(viewModel);

					if (_addKeyBindingCallback != null) {
						// KeyConverter turns the digit text into a Key; for example the third
						// speaker (x = 2) gets "3", which becomes the 3 key bound with Control to
						// that item's transmit command.
						KeyBinding binding = new KeyBinding(viewModel.TransmitCommand, (Key)converter.ConvertFromString((x + 1).ToString()), ModifierKeys.Control);
						_addKeyBindingCallback(binding);
					}
				}
			}
		}

		/// <summary>
		/// Flips only the settings value; while a system capture has disabled linking, the command
		/// does nothing.
		/// </summary>
		void LinkVolumeCommandExecuted(object context)
		{
			if (!DisableLinkVolume)
				AppSettings.Audio_LinkVolume = !AppSettings.Audio_LinkVolume;
		}

		void MuteVolumeCommandExecuted(object context)
		{
			// Toggled before publishing, so subscribers receive the new state, for example true
			// right after muting.
			IsVolumeMuted = !IsVolumeMuted;
			_eventAggregator.GetEvent<MuteChangedEvent>().Publish(IsVolumeMuted);

		}

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName supplies the name only when none is passed; every caller in this class
		/// passes it explicitly.
		/// </summary>
		public void NotifyPropertyChanged([CallerMemberName] String propertyName = null)
		{
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion
	}
}
