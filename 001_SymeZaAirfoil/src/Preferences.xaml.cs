using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.AirTunes;
using SymeZa.Epidermis;

namespace SymeZa.Airfoil
{
    /// <summary>
    /// The preferences: general settings, speaker groups and the speakers transmitted to at once,
    /// each page over its own view model.
    /// </summary>
    public partial class Preferences : SingletonWindow
    {
        internal Preferences(SpeakerCabinet cab, Settings appSettings, IEventAggregator eventAggregator)
        {
            InitializeComponent();

            generalTab.DataContext = new GeneralPrefsViewModel(appSettings, cab, eventAggregator);
            groupsTab.DataContext = new GroupPrefsViewModel(appSettings, cab);
            transmissionTab.DataContext = new TransmissionPrefsViewModel(appSettings, cab);
        }
    }
}
