using System.Collections.Generic;
using SymeZa.Hijacker;

namespace SymeZa.Airfoil
{
    /// <summary>
    /// Remembers the sources picked: Last_Audio_Source holds the last one of any kind, and
    /// Recent_Sources the last five applications, oldest first, each once.
    /// </summary>
    class RecentSourceController
    {
        const int MaxRecentSources = 5;

        Settings _appSettings;

        internal RecentSourceController(Settings appSettings)
        {
            _appSettings = appSettings;
        }

        /// <summary>
        /// Oldest first. A source that could not be made again from the settings is left out.
        /// </summary>
        internal IList<AudioSource> GetRecentSources()
        {
            return _appSettings.Recent_Sources.FindAll(source => source != null);
        }

        internal AudioSource LastAudioSource()
        {
            return _appSettings.Last_Audio_Source;
        }

        internal void AddRecentAudioSource(AudioSource source)
        {
            _appSettings.Last_Audio_Source = source;
            if (source is ApplicationAudioSource)
            {
                List<AudioSource> recents = _appSettings.Recent_Sources;
                recents.RemoveAll(recent => recent == null || recent.ID == source.ID);
                recents.Add(source);
                if (recents.Count > MaxRecentSources)
                {
                    recents.RemoveRange(0, recents.Count - MaxRecentSources);
                }
                _appSettings.DidChangeCollection("Recent_Sources");
            }
            _appSettings.Save();
        }
    }
}
