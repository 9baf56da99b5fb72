/*
 * Hosts the remote speaker list and keeps its show/hide label in step with the current view model.
 * Initialize must be called after construction. It stores the settings, subscribes to provider
 * changes on the UI thread, and hooks DataContextChanged. Each non-null provider gets a fresh
 * RemoteSpeakerListViewModel as DataContext, and this control listens to its RemoteSpeakersVisible
 * changes. Both a DataContext swap and a visibility change end in OnRemoteSpeakerStatusChanged,
 * which sets the label text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Prism.PubSubEvents;
using System.ComponentModel.Composition;
using System.ComponentModel;
using SymeZa.Neurotransmitter;
using System.Net.NetworkInformation;

namespace SymeZa.AirfoilSpeakers
{
	/// <summary>
	/// Interaction logic for RemoteSpeakerList.xaml
	/// </summary>
	public partial class RemoteSpeakerList : UserControl
	{
		IEventAggregator _eventAggregator;
		Settings _appSettings;
		public RemoteSpeakerList()
		{
			InitializeComponent();
		}

		internal void Initialize(IEventAggregator eventAggregator, Settings appSettings)
		{
			_appSettings = appSettings;
			_eventAggregator = eventAggregator;

			_eventAggregator.GetEvent<AudioProviderChangedEvent>().Subscribe(OnAudioProviderChanged, ThreadOption.UIThread);

			DataContextChanged += OnDataContextChanged;
		}

		void OnAudioProviderChanged(AudioProvider provider)
		{
			if(provider != null)
			{
				// Unhooks the old view model before replacing it, so a discarded one can no longer
				// rewrite this label.
				if(this.DataContext != null && this.DataContext is RemoteSpeakerListViewModel)
				{
					((RemoteSpeakerListViewModel)this.DataContext).PropertyChanged -= OnPropertyChanged;
				}

				RemoteSpeakerListViewModel remote = new RemoteSpeakerListViewModel(provider, _appSettings);
				this.DataContext = remote;
				remote.PropertyChanged += OnPropertyChanged;
			}
			else
			{
				// Clearing DataContext still fires OnDataContextChanged, but that returns early
				// because null is not a view model, so the label keeps its last text.
				this.DataContext = null;
			}
		}

		void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			OnRemoteSpeakerStatusChanged();
		}

		void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if(e.PropertyName == "RemoteSpeakersVisible")
			{
				OnRemoteSpeakerStatusChanged();
			}			
		}

		void OnRemoteSpeakerStatusChanged()
		{
			// Invoke runs inline when already on the label's UI thread; otherwise it waits until
			// the UI thread has set the text.
			lblRemoteSpeakers.Dispatcher.Invoke(new Action(() =>
			{
				if(!(DataContext is RemoteSpeakerListViewModel))
					return;


				if(((RemoteSpeakerListViewModel)DataContext).RemoteSpeakersVisible)
				{
					lblRemoteSpeakers.Content = "Hide Remote Speakers";
				}
				else
				{
					lblRemoteSpeakers.Content = "Show Remote Speakers";
				}

			}));
		}
	}
}
