using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace SymeZa.AirTunes.Statistics
{
    /// <summary>
    /// Counts the network traffic of each speaker. The connections post events by their source (an
    /// endpoint, an address or the connection itself); a speaker's session names the sources that
    /// are its own with AddSource, and events from other sources are not counted.
    /// </summary>
    public class StatisticsManager
    {
        private static readonly StatisticsManager mSharedManager = new StatisticsManager();

        private readonly Dictionary<object, Speaker> mSpeakers = new Dictionary<object, Speaker>();
        private readonly Dictionary<Speaker, StatisticsCollector> mCollectors = new Dictionary<Speaker, StatisticsCollector>();

        private StatisticsManager()
        {
        }

        public static StatisticsManager SharedManager()
        {
            return mSharedManager;
        }

        /// <summary>
        /// An endpoint stands for its address, so the speaker's address covers all its ports.
        /// </summary>
        private static object SourceKey(object source)
        {
            var endPoint = source as IPEndPoint;
            return endPoint != null ? endPoint.Address : source;
        }

        internal void AddSource(object source, Speaker speaker)
        {
            lock (mSpeakers)
            {
                mSpeakers[SourceKey(source)] = speaker;
            }
        }

        internal void PostEvent(StatisticsEvent statisticsEvent, string category, object source)
        {
            Speaker speaker;
            lock (mSpeakers)
            {
                if (!mSpeakers.TryGetValue(SourceKey(source), out speaker))
                {
                    return;
                }
            }

            Collector(speaker).Count(category, statisticsEvent);
        }

        public StatisticsCollector Collector(Speaker speaker)
        {
            lock (mCollectors)
            {
                StatisticsCollector collector;
                if (!mCollectors.TryGetValue(speaker, out collector))
                {
                    collector = new StatisticsCollector();
                    mCollectors[speaker] = collector;
                }

                return collector;
            }
        }
    }

    /// <summary>
    /// One speaker's counts, one per category and kind of event, in name order.
    /// </summary>
    public class StatisticsCollector
    {
        private static readonly string[] kEventNames = { "requests sent", "replies received", "packets sent", "packets received" };

        private readonly SortedDictionary<string, Statistic> mStats = new SortedDictionary<string, Statistic>();

        public IEnumerable<Statistic> Stats
        {
            get
            {
                lock (mStats)
                {
                    return mStats.Values.Select(stat => new Statistic(stat.Name, stat.Count)).ToList();
                }
            }
        }

        internal void Count(string category, StatisticsEvent statisticsEvent)
        {
            string name = category + " " + kEventNames[(int)statisticsEvent];
            lock (mStats)
            {
                Statistic stat;
                if (!mStats.TryGetValue(name, out stat))
                {
                    stat = new Statistic(name, 0);
                    mStats[name] = stat;
                }

                stat.Count++;
            }
        }
    }

    public class Statistic
    {
        internal Statistic(string name, long count)
        {
            Name = name;
            Count = count;
        }

        public string Name { get; private set; }

        public long Count { get; internal set; }

        public string ViewableDescription
        {
            get { return Count.ToString(); }
        }
    }
}
