/*
 * Declares connection health levels and the delegate raised when a watcher's health changes.
 */
using System.Net.Sockets;

using SymeZa.Neurotransmitter;

namespace SymeZa.AirTunes.Server
{
	public enum ConnectionHealth { Healthy, Unhappy, Dead }
	
	delegate void HealthWatcherHealthChanged(ConnectionHealthWatcher connectionHealth);
}
