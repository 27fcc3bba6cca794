/*
 * Process-wide buffer holding the latest state record for each crawler. Add stores or replaces a
 * record keyed by its Id, and Flush returns everything collected so far and empties the store, so
 * each record is reported at most once. The singleton is created lazily, and the records sit in a
 * ConcurrentDictionary so that crawler threads can add while a reporter flushes. Errors are
 * written to the ServiceLogger singleton instead of being thrown.
 */
using ArasES_Helpers;
using ArasES_Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CyveRel
{
    public sealed class StateLog
    {
        private static readonly Lazy<StateLog> lazy = new Lazy<StateLog>(() => new StateLog());
        public static StateLog Instance { get { return lazy.Value; } }

        private ConcurrentDictionary<String, StateRecord> stateRecords;

        private StateLog()
        {
            this.stateRecords = new ConcurrentDictionary<string, StateRecord>();
        }

        public void Add(StateRecord stateRecord)
        {
            if (stateRecord != null)
            {
                try
                {
                    // Records without an Id are dropped silently. An existing Id is overwritten,
                    // so only the newest state for each crawler is kept.
                    if (!String.IsNullOrEmpty(stateRecord.Id))
                    {
                        if (stateRecords.ContainsKey(stateRecord.Id))
                            stateRecords[stateRecord.Id] = stateRecord;
                        else if (!stateRecords.TryAdd(stateRecord.Id, stateRecord))
                            ServiceLogger.Instance.WriteLogErrorMsg(string.Format("Couldn't add a state record for {0} crawler", stateRecord.Id));
                    }
                }
                catch (Exception e)
                {
                    ServiceLogger.Instance.WriteLogErrorMsg(e.Message);
                }
            }
        }
        

        public void Add(string crawlerId, int totalToProcess, int processed)
        {
            var stateRecord = new StateRecord();
            stateRecord.Id = crawlerId;
            stateRecord.HasErrors = false;
            stateRecord.iCurrentlyProcessed = processed;
            stateRecord.iTotalToProcess = totalToProcess;
            // Local time of the call. HasErrors and bReset start as false for every record built
            // here.
            stateRecord.dtLastUpdated = DateTime.Now;
            stateRecord.bReset = false;

            Add(stateRecord);
        }

        public Dictionary<String, StateRecord> Flush()
        {
            try
            {
                if (stateRecords.Count > 0)
                {
                    // The copy is taken before Clear runs, and the caller owns the returned
                    // dictionary.
                    var flushedRecords = new Dictionary<string, StateRecord>(stateRecords);
                    stateRecords.Clear();
                    return flushedRecords;
                }
            }
            catch (Exception e)
            {
                ServiceLogger.Instance.WriteLogErrorMsg(e.Message);
            }
            // An empty store or a failure returns a new empty dictionary, never null.
            return new Dictionary<String, StateRecord>();
        }
    }
}
