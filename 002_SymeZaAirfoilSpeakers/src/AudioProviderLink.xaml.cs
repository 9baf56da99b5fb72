using System.Windows.Controls;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SymeZa.AirfoilSpeakers
{
	/// <summary>
	/// Picks the sender to follow: lists the providers that the manager found and makes the chosen
	/// one current. A provider made current elsewhere (auto-link, an AirPlay connection) shows as
	/// chosen.
	/// </summary>
	public partial class AudioProviderLink : UserControl
	{
		AudioProviderManager _providerManager;

		public AudioProviderLink()
		{
			InitializeComponent();
		}

		internal void Initialize(AudioProviderManager providerManager, IEventAggregator eventAggregator, Settings appSettings)
		{
			_providerManager = providerManager;
			cmbProviders.ItemsSource = providerManager.AudioProviders;

			eventAggregator.GetEvent<AudioProviderChangedEvent>().Subscribe(OnAudioProviderChanged, ThreadOption.UIThread);
		}

		void OnAudioProviderChanged(AudioProvider provider)
		{
			cmbProviders.SelectedItem = provider;
		}

		/// <summary>
		/// Only a choice that differs from the current provider is handed on, so showing the
		/// current one does not publish it again.
		/// </summary>
		void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			AudioProvider chosen = cmbProviders.SelectedItem as AudioProvider;
			if (chosen != null && chosen != _providerManager.CurrentProvider) {
				_providerManager.CurrentProvider = chosen;
			}
		}
	}
}
