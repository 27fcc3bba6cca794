/*
 * Holds one process-wide set of crawler states and iteration start times, keyed by crawler id, in
 * concurrent maps that several threads can use at once. The single instance is created on the
 * first read of Instance. IsTimeToStart compares the kept start time with UtcNow, so the start
 * times given to Set are read as UTC.
 */
using System;
using System.Collections.Concurrent;

namespace ArasES_Helpers
{
    // Per crawler id: its state and the (UTC) start time of its last iteration.
    public sealed class CrawlersStates
    {
        private static readonly Lazy<CrawlersStates> lazy = new Lazy<CrawlersStates>(() => new CrawlersStates());

        private ConcurrentDictionary<string, string> _dictStates;
        private ConcurrentDictionary<string, DateTime> _dictStartTimes;

        public static CrawlersStates Instance
        {
            get { return lazy.Value; }
        }

        private CrawlersStates()
        {
            _dictStates = new ConcurrentDictionary<string, string>();
            _dictStartTimes = new ConcurrentDictionary<string, DateTime>();
        }

        public string Get(string sId)
        {
            string sState;
            // An unknown id gives null.
            return _dictStates.TryGetValue(sId, out sState) ? sState : null;
        }

        // A null start time keeps the one held.
        public void Set(string sId, string sState, DateTime? startTime)
        {
            // The two maps are written one after the other, so a reader may see the new state
            // before the new start time.
            _dictStates[sId] = sState;
            if (startTime.HasValue)
            {
                _dictStartTimes[sId] = startTime.Value;
            }
        }

        public DateTime? GetStartTime(string sId)
        {
            DateTime startTime;
            return _dictStartTimes.TryGetValue(sId, out startTime) ? startTime : (DateTime?)null;
        }

        public bool IsTimeToStart(string sId, int iPeriod)
        {
            DateTime? startTime = GetStartTime(sId);
            // An id with no start time may start at once. Otherwise, a start at 10:00:00 with
            // period 300 allows the next start from 10:05:00 on.
            return !startTime.HasValue || startTime.Value.AddSeconds(iPeriod) <= DateTime.UtcNow;
        }

        public void Remove(string sId)
        {
            string sState;
            DateTime startTime;
            // Removing an absent id changes neither map.
            _dictStates.TryRemove(sId, out sState);
            _dictStartTimes.TryRemove(sId, out startTime);
        }
    }
}
