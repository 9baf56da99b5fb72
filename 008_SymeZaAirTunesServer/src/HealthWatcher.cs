/*
 * Health levels ordered from Healthy (0) to Dead (2), plus a change-notification delegate.
 */
using SymeZa;
using SymeZa.AirTunes.Server;

namespace SymeZa.AirTunes.Server {
    public enum ConnectionHealth { 
        Healthy = 0,
        Unhappy = 1,
        Dead = 2
    }
    internal delegate void HealthWatcherHealthChanged(ConnectionHealthWatcher connectionHealth);
}
