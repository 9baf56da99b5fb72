/*
 * Builds the preferences window. Its view model is assigned as data context before
 * InitializeComponent, so markup bindings resolve against it from the start.
 */
using System.Windows;
using System.Windows.Forms;
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.Epidermis;

namespace SymeZa.AirfoilSpeakers {
	public partial class PreferencesWindow : SingletonWindow {
		internal PreferencesWindow(Settings appSettings, AudioController controller, IEventAggregator eventAggregator) {
			PreferencesWindowViewModel viewModel = new PreferencesWindowViewModel(appSettings, controller, eventAggregator);
			DataContext = viewModel;

			InitializeComponent();
		}
	}
}
