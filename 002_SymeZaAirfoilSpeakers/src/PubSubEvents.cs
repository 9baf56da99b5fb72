/*
 * Declares two Prism pub-sub events: one carries an object payload, one a bool.
 */
using Microsoft.Practices.Prism.PubSubEvents;

namespace SymeZa.AirfoilSpeakers
{
	class FixerStatusChangedEvent : PubSubEvent<object> { }

    public class ShowLicenseWindowEvent : PubSubEvent<bool> { }
}
