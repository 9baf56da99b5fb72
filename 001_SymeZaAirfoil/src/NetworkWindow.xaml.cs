/*
 * Code-behind for the network window: it builds a NetworkWindowViewModel from the settings,
 * cabinet and event aggregator, and sets it as DataContext before InitializeComponent so the XAML
 * bindings resolve against it.
 */
using System.Windows;
using SymeZa.Epidermis;
using SymeZa.AirTunes;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SymeZa.Airfoil
{
    /// <summary>
    /// Interaction logic for NetworkWindow.xaml
    /// </summary>
    public partial class NetworkWindow : SingletonWindow
    {
		internal NetworkWindow(Settings appSettings, SpeakerCabinet cab, IEventAggregator eventAggregator)
        {
			var viewModel = new NetworkWindowViewModel(appSettings, cab, eventAggregator);
            DataContext = viewModel;

            InitializeComponent();
        }
    }
}
