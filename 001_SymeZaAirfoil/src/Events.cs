/*
 * Declares the Prism pub-sub event types passed through the application's event aggregator; each
 * type argument is the payload handed to subscribers.
 */
using Microsoft.Practices.Prism.PubSubEvents;
using SymeZa.AirTunes;
using SymeZa.Hijacker;
using System.Windows;

namespace SymeZa.Airfoil
{
    public class MuteChangedEvent : PubSubEvent<bool> {}
    public class EffectsChangedEvent : PubSubEvent<bool> {}
    /// <summary>
    /// AudioChain and MetadataController both subscribe, and both treat a null payload as no
    /// source.
    /// </summary>
    public class AudioSourceChangedEvent : PubSubEvent<AudioSource> {}
    /// <summary>
    /// AudioChain publishes this after each attempt to start interception; a non-Success result
    /// makes AudioChain disconnect all speakers.
    /// </summary>
    public class AudioInterceptionStateChanged : PubSubEvent<InterceptStatus> {}
    /// <summary>
    /// AudioChain publishes this with null, so it signals only that the fixer triggered.
    /// </summary>
    public class FixerStatusChangedEvent : PubSubEvent<object> {}
    public class MainWindowMinimizedEvent : PubSubEvent<WindowState> {}
    public class QuitApplicationEvent : PubSubEvent<object> { }
    public class SpeakerWasIgnored : PubSubEvent<Speaker> { }
    public class SpeakerWasUnIgnored : PubSubEvent<Speaker> { }

    public class ShowMainWindowEvent : PubSubEvent<object> { }
    public class ShowPreferencesEvent : PubSubEvent<object> { }
    public class ShowLicenseWindowEvent : PubSubEvent<bool> { }
    public class ShowHelpEvent : PubSubEvent<object> { }
    public class ShowSupportFormEvent : PubSubEvent<object> { }
    public class ShowAboutWindowEvent : PubSubEvent<object> { }
    public class ShowEffectsWindowEvent : PubSubEvent<object> { }
    public class ShowNetworkWindowEvent : PubSubEvent<object> { }
    public class OpenRAHomePageEvent : PubSubEvent<object> { }
    public class CheckForUpdatesEvent : PubSubEvent<bool> { }
    public class CheckDevNewsEvent : PubSubEvent<object> { }
    public class PurchaseAirfoilEvent : PubSubEvent<object> { }
    public class BluetoothSupportChangedEvent : PubSubEvent<object> { }
}
