/*
 * View model for the main window. It exposes the provider delivered by AudioProviderChangedEvent
 * and a ProvidersAvailable flag. The flag is recomputed after every change to the manager's
 * provider list and every provider change. That work runs on the application dispatcher, because
 * the event can be published from the auto-link timer thread.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Collections.Specialized;
using Microsoft.Practices.Prism.PubSubEvents;
using System.Windows;

namespace SymeZa.AirfoilSpeakers
{
	internal class MainWindowViewModel : INotifyPropertyChanged
	{
		AudioProviderManager _providerManager;
		IEventAggregator _eventAggregator;
		AudioProvider _provider;

		public AudioProvider TheAudioProvider
		{
			get {
				return _provider;
			}
			set {
				_provider = value;
				NotifyPropertyChanged("TheAudioProvider");
			}
		}

		bool _providersAvailable;
		public bool ProvidersAvailable{
			get {
				return _providersAvailable;
			}
			set {
				_providersAvailable = value;
				NotifyPropertyChanged("ProvidersAvailable");
			}
		}

		internal MainWindowViewModel(IEventAggregator eventAggregator, AudioProviderManager providerManager)
		{
			_providerManager = providerManager;
			_providerManager.AudioProviders.CollectionChanged += (object sender, NotifyCollectionChangedEventArgs cce) => {
				// properties have changed
				this.UpdateState();
			};
			_eventAggregator = eventAggregator;
			_eventAggregator.GetEvent<AudioProviderChangedEvent>().Subscribe(OnAudioProviderChanged);
		}
		
		void OnAudioProviderChanged (AudioProvider provider) {
			this.TheAudioProvider = provider;
			this.UpdateState();
		}
		
		/// <summary>
		/// The flag is true when the list holds at least one provider. TheAudioProvider is not
		/// consulted.
		/// </summary>
		private void UpdateState() {
			App.Current.Dispatcher.Invoke(delegate {
			                              	this.ProvidersAvailable = (_providerManager.AudioProviders != null && _providerManager.AudioProviders.Count > 0);
			                              });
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
