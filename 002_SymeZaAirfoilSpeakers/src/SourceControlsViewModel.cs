/*
 * Backs the playback controls and the source picker for the current audio provider. The provider
 * arrives through AudioProviderChangedEvent, and each change moves the PropertyChanged hook to the
 * new provider and recomputes the track text. That text is refreshed again whenever the provider
 * reports a new title, album or artist. Play/pause, previous and next send a remote command to the
 * provider and then call the visualisation callback. They are enabled only while the provider
 * supports remote control. ShowSourcesCommand rebuilds SourceMenuItems as a flat menu of headed
 * sections before opening it, and picking an item hides the menu and hands that source to the
 * provider.
 */
using SymeZa.Epidermis;
using System;
using System.Collections.ObjectModel;
using Microsoft.Practices.Prism.PubSubEvents;
using System.Windows.Controls;
using SymeZa.SlipstreamRemote;
using System.Windows.Media;
using System.Windows;
using System.Globalization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SymeZa.AirfoilSpeakers
{
	internal class SourceControlsViewModel : INotifyPropertyChanged
	{
		#region Properties
		/// <summary>
		/// A flat list of menu elements: a separator between sections, then for each section a
		/// disabled bold header followed by its selectable source items.
		/// </summary>
		public ObservableCollection<FrameworkElement> SourceMenuItems { get; private set; }
		public string CurrentTrack { get { return _currentTrack; } set { _currentTrack = value; NotifyPropertyChanged("CurrentTrack"); }}
		public FormattedText FormattedTrack { get { return _formattedTrack; } set { _formattedTrack = value; NotifyPropertyChanged("FormattedTrack");}}
		/// <summary>
		/// The setter recomputes CurrentTrack and FormattedTrack before announcing the new
		/// provider, so listeners see matching track text.
		/// </summary>
		public AudioProvider TheAudioProvider { get { return _theProvider; } set { _theProvider = value; UpdateCurrentTrack(); NotifyPropertyChanged("TheAudioProvider"); } }

		#region Commands

		public DelegateCommand ShowSourcesCommand { get; private set; }


		public DelegateCommand SelectSourceCommand { get; private set; }

		public DelegateCommand PlayPauseCommand { get; private set; }

		public DelegateCommand TrackPrevCommand {  get; private set; }
		public DelegateCommand TrackNextCommand { get; private set; }
		#endregion
		#endregion

		#region Fields
		string _currentTrack;
		FormattedText _formattedTrack;
		AudioProvider _theProvider;
		IEventAggregator _eventAggregator;
		object _sourceMenuLock = new object();
		object _sourceLock = new object();
		/// <summary>
		/// Supplied by the owner; the show and hide callbacks are null-checked before each use.
		/// </summary>
		Action _showSourcesCallback;
		Action _hideSourcesCallback;
		Action<SSRRemoteCommand> _visualizeRemoteCommandCallback;
		#endregion

		#region Methods
		internal SourceControlsViewModel(IEventAggregator eventAggregator, Action showSourcesCallback, Action hideSourcesCallback, Action<SSRRemoteCommand> visualizeRemoteCommandCallback)
		{
			_showSourcesCallback = showSourcesCallback;
			_hideSourcesCallback = hideSourcesCallback;
			_visualizeRemoteCommandCallback = visualizeRemoteCommandCallback;
			
			ShowSourcesCommand = new DelegateCommand(ExecuteShowSourcesCommand);

			SourceMenuItems = new ObservableCollection<FrameworkElement>();

			SelectSourceCommand = new DelegateCommand(ExecuteSelectSourceCommand);

			PlayPauseCommand = new DelegateCommand(ExecutePlayPauseCommand,CanExecuteRemoteCommand);

			TrackPrevCommand = new DelegateCommand(ExecuteTrackPrevCommand,CanExecuteRemoteCommand);

			TrackNextCommand = new DelegateCommand(ExecuteTrackNextCommand,CanExecuteRemoteCommand);

			_eventAggregator = eventAggregator;


			// Subscribed without a thread option, so with Prism's default the handler runs on the
			// publisher's thread.
			_eventAggregator.GetEvent<AudioProviderChangedEvent>().Subscribe(OnAudioProviderChanged);
		}

		void OnAudioProviderChanged(AudioProvider theProvider)
		{
			// Detaches from the old provider first, so after the switch its track changes no
			// longer rewrite this text.
			if(TheAudioProvider != null)
			{
				TheAudioProvider.PropertyChanged -= OnProviderPropertyChanged;
			}

			if(theProvider != null)
			{
				theProvider.PropertyChanged += OnProviderPropertyChanged;
			}

			TheAudioProvider = theProvider;
		}

		void OnProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch(e.PropertyName)
			{
				// TrackAlbum also triggers a refresh, although the text built in
				// UpdateCurrentTrack uses only artist and title.
				case "TrackTitle":
				case "TrackAlbum":
				case "TrackArtist":
					UpdateCurrentTrack();
					break;
			}
		}

		bool CanExecuteRemoteCommand(object context)
		{
			// With no provider, all three remote commands report that they cannot execute.
			if(_theProvider == null)
				return false;

			return _theProvider.SupportsRemoteControl;
		}

		void ExecutePlayPauseCommand(object context)
		{
			if(TheAudioProvider == null)
				return;

			TheAudioProvider.ExecuteRemoteCommand(SSRRemoteCommand.PlayPause, null);
			_visualizeRemoteCommandCallback(SSRRemoteCommand.PlayPause);
		}

		void ExecuteTrackPrevCommand(object context)
		{
			if(TheAudioProvider == null)
				return;

			TheAudioProvider.ExecuteRemoteCommand(SSRRemoteCommand.PreviousTrack, null);
			_visualizeRemoteCommandCallback(SSRRemoteCommand.PreviousTrack);
		}

		void ExecuteTrackNextCommand(object context)
		{
			if(TheAudioProvider == null)
				return;

			TheAudioProvider.ExecuteRemoteCommand(SSRRemoteCommand.NextTrack, null);
			_visualizeRemoteCommandCallback(SSRRemoteCommand.NextTrack);
		}

		void ExecuteShowSourcesCommand(object context)
		{
			PopulateSourceList();

			if(_showSourcesCallback != null)
				_showSourcesCallback();
		}

		void PopulateSourceList()
		{
			lock(_sourceMenuLock)
			{
				// Cleared before the null check, so with no provider the menu ends up empty rather
				// than showing the previous provider's sources.
				SourceMenuItems.Clear();
				if(_theProvider == null)
					return;


				// Categories are queried in a fixed order, so the menu lists recent, running,
				// device, special, then system sources, skipping any category that returns null or
				// an empty array.
				SSRSourceDictionary[] sources = _theProvider.GetRemoteSources(RemoteSourceType.RecentApplication);
				if(sources != null)
				{
					AddMenuSection("Recent Sources", sources);
				}

				SSRSourceDictionary[] runningSources = _theProvider.GetRemoteSources(RemoteSourceType.RunningApplication);
				if(runningSources != null)
				{
					AddMenuSection("Running Sources", runningSources);
				}

				SSRSourceDictionary[] audioDevices = _theProvider.GetRemoteSources(RemoteSourceType.AudioDevice);
				if(audioDevices != null)
				{
					AddMenuSection("Audio Devices", audioDevices);
				}

				SSRSourceDictionary[] specialSources = _theProvider.GetRemoteSources(RemoteSourceType.Special);
				if(specialSources != null)
				{
					AddMenuSection("Special Sources", specialSources);
				}

				SSRSourceDictionary[] systemSources = _theProvider.GetRemoteSources(RemoteSourceType.SystemAudio);
				if(systemSources != null)
				{
					AddMenuSection("System Audio", systemSources);
				}
			}
		}

		void AddMenuSection(string header, SSRSourceDictionary[] theSources)
		{
			if(theSources == null || theSources.Length == 0)
				return;

			// A separator goes only between sections. For example, with only running and system
			// sources the menu reads: header, items, separator, header, items.
			if(SourceMenuItems.Count > 0)
			{
				SourceMenuItems.Add(new Separator());
			}

			MenuItem sectionItem = new MenuItem();

			sectionItem.Header = header;
			// The header item is disabled so it shows as a label and cannot be chosen.
			sectionItem.IsEnabled = false;
			sectionItem.FontWeight = FontWeights.Bold;
			SourceMenuItems.Add(sectionItem);

			foreach(SSRSourceDictionary source in theSources)
			{
				MenuItem sourceItem = new MenuItem();

				Image itemImage = new Image();
				itemImage.Source = ImageConverter.ImageSourceFromData(source.Icon, "image/png");

				sourceItem.Icon = itemImage;
				sourceItem.Tag = source;
				sourceItem.Header = source.FriendlyName;
				sourceItem.Command = SelectSourceCommand;
				// The source is passed as the command parameter, which ExecuteSelectSourceCommand
				// receives as its context.
				sourceItem.CommandParameter = source;
				SourceMenuItems.Add(sourceItem);
			}

		}

		void ExecuteSelectSourceCommand(object context)
		{
			// A null parameter does nothing and leaves the menu open.
			if(context == null)
				return;

			if(_hideSourcesCallback != null)
				_hideSourcesCallback();

			SSRSourceDictionary theSource = context as SSRSourceDictionary;
			TheAudioProvider.SetRemoteSource(theSource);
		}

		void UpdateCurrentTrack()
		{
			if(TheAudioProvider == null)
			{
				// With no provider only CurrentTrack changes; FormattedTrack keeps whatever it
				// held before.
				CurrentTrack = "Waiting...";
				return;
			}

			// While CurrentTrack is still null, it is set to empty first; artist and title are
			// formatted below, so a track already playing shows at once.
			if(CurrentTrack == null)
			{
				CurrentTrack = "";
			}
			
			string newTrack;
			// For example, artist "A" with title "Song" gives "A - Song". A null or empty artist
			// gives the title alone, which may itself be null.
			if(TheAudioProvider.TrackArtist != null && TheAudioProvider.TrackArtist.Length > 0)
			{
				newTrack = String.Format("{0} - {1}", TheAudioProvider.TrackArtist, TheAudioProvider.TrackTitle);
			}
			else
			{
				newTrack = TheAudioProvider.TrackTitle;
			}

			CurrentTrack = newTrack;

			if(newTrack != null && newTrack.Length > 0)
			{
				// Uses a fixed en-us culture, typeface and size of 12, with the BrushWhite
				// resource for the whole string, so the result does not depend on the user's
				// locale.
				FormattedText ft = new FormattedText(newTrack,CultureInfo.GetCultureInfo("en-us"),FlowDirection.LeftToRight,new Typeface("Segoe UI"),12,(Brush)Application.Current.FindResource("BrushWhite"));

				// Greys the first TrackArtist.Length characters, which is exactly the artist name
				// because the string starts with it; for "A - Song" only index 0 turns grey, and "
				// - Song" stays white.
				if(TheAudioProvider.TrackArtist != null && TheAudioProvider.TrackArtist.Length > 0)
					ft.SetForegroundBrush((Brush)Application.Current.FindResource("BrushDisabledGray"), 0, TheAudioProvider.TrackArtist.Length);

				FormattedTrack = ft;
			}
			else
			{
				// A null or empty track clears the formatted text so no stale title stays on
				// screen.
				FormattedTrack = null;
			}
			
		}


		#endregion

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
