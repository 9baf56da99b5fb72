/*
 * Defines the Prism pub-sub event types passed through IEventAggregator. The type argument is the
 * payload: ShowAlertMessageEvent carries alert text and AudioProviderChangedEvent an
 * AudioProvider.
 */
using Microsoft.Practices.Prism.PubSubEvents;




namespace SymeZa.AirfoilSpeakers
{
	class AudioProviderChangedEvent : PubSubEvent<AudioProvider> { }

	class MainWindowMinimizedEvent : PubSubEvent<object> { }
	
	public class ShowMainWindowEvent : PubSubEvent<object> { }
	public class ShowPreferencesEvent : PubSubEvent<object> { }
	public class ShowHelpEvent : PubSubEvent<object> { }
	public class ShowSupportFormEvent : PubSubEvent<object> { }
	public class ShowAlertMessageEvent : PubSubEvent<string> { }
	public class CheckForUpdatesEvent : PubSubEvent<object> { }
	public class ShowAboutWindowEvent : PubSubEvent<object> { }
	public class QuitApplicationEvent : PubSubEvent<object> { }
}
