/*
 * Process-wide buffer of queue records waiting to be written to Solr, kept in three stacks:
 * records being updated, records to reindex and records to remove. Document handlers push into the
 * stacks, and IndexReporter drains them in pages of at most Paging records through
 * FlushIndexedQueueRecords. When the Solr call fails, IndexReporter pushes the page back with
 * AddIndexedQueueRecords. Because the stores are stacks, the most recently pushed records leave
 * first.
 */
using ArasES_Helpers;
using ArasES_Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace CyveRel
{
    public sealed class IndexLog
    {
        /// <summary>
        /// Page size for every flush: with 250 records queued, one flush returns 100 and leaves
        /// 150.
        /// </summary>
        private const int Paging = 100;
        private static readonly Lazy<IndexLog> lazy =     new Lazy<IndexLog>(() => new IndexLog());        
        
        private ConcurrentStack<IndexedQueueRecord> _indexedQueueRecords;
        private ConcurrentStack<IndexedQueueRecord> _indexedQueueRecordsToReindex;
        private ConcurrentStack<IndexedQueueRecord> _indexedQueueRecordsToRemove;

        public static IndexLog Instance
        {
            get { return lazy.Value; }
        }

        private IndexLog()
        {
            _indexedQueueRecords = new ConcurrentStack<IndexedQueueRecord>();
            _indexedQueueRecordsToReindex = new ConcurrentStack<IndexedQueueRecord>();
            _indexedQueueRecordsToRemove = new ConcurrentStack<IndexedQueueRecord>();
        }

        /// <summary>
        /// Pops the newest records from the update stack; any error is logged and an empty list is
        /// returned, so this method does not return null.
        /// </summary>
        public List<IndexedQueueRecord> FlushIndexedQueueRecords()
        {
            try
            {
                if (_indexedQueueRecords.Count > 0)
                {
                    int count = _indexedQueueRecords.Count;
                    if (count > Paging)
                    {
                        count = Paging;
                    }
                    IndexedQueueRecord[] indexedQueueRecords = new IndexedQueueRecord[count];
                    // TryPopRange fills the array from the top of the stack, so the newest record
                    // lands at index 0.
                    _indexedQueueRecords.TryPopRange(indexedQueueRecords);

                    return new List<IndexedQueueRecord>(indexedQueueRecords);
                }
            }
            catch (Exception ex)
            {
                ServiceLogger.Instance.WriteLogErrorMsg(ex.Message);
            }

            return new List<IndexedQueueRecord>();
        }

        /// <summary>
        /// Same paging as the update flush, applied to the reindex stack.
        /// </summary>
        public List<IndexedQueueRecord> FlushIndexedQueueRecordsToReindex()
        {
            try
            {
                if (_indexedQueueRecordsToReindex.Count > 0)
                {
                    int count = _indexedQueueRecordsToReindex.Count;
                    if (count > Paging)
                    {
                        count = Paging;
                    }
                    IndexedQueueRecord[] indexedQueueRecords = new IndexedQueueRecord[count];
                    _indexedQueueRecordsToReindex.TryPopRange(indexedQueueRecords);

                    return new List<IndexedQueueRecord>(indexedQueueRecords);
                }
            }
            catch (Exception ex)
            {
                ServiceLogger.Instance.WriteLogErrorMsg(ex.Message);
            }

            return new List<IndexedQueueRecord>();
        }

        /// <summary>
        /// Same paging as the update flush, applied to the remove stack.
        /// </summary>
        public List<IndexedQueueRecord> FlushIndexedQueueRecordsToRemove()
        {
            try
            {
                if (_indexedQueueRecordsToRemove.Count > 0)
                {
                    int count = _indexedQueueRecordsToRemove.Count;
                    if (count > Paging)
                    {
                        count = Paging;
                    }
                    IndexedQueueRecord[] indexedQueueRecords = new IndexedQueueRecord[count];
                    _indexedQueueRecordsToRemove.TryPopRange(indexedQueueRecords);

                    return new List<IndexedQueueRecord>(indexedQueueRecords);
                }
            }
            catch (Exception ex)
            {
                ServiceLogger.Instance.WriteLogErrorMsg(ex.Message);
            }

            return new List<IndexedQueueRecord>();
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public void UpdateIndexedQueueRecord(Document document)
        {
            if (!String.IsNullOrEmpty(document.sQueueId))
            {
                // Stamped as an in-process update with the current UTC time; documents without a
                // queue id are skipped.
                _indexedQueueRecords.Push(new IndexedQueueRecord(document.sQueueId) { Status = IndexedQueueRecord.Statuses.InprocessUpdate, StartedOn = DateTime.UtcNow });
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public void RemoveIndexedQueueRecord(Document document)
        {
            IndexedQueueRecord indexedQueueRecord = new IndexedQueueRecord(document.sQueueId);
            // A removal is dropped when a record with the same id is already waiting in the
            // reindex stack, so the pending reindex takes precedence over the delete.
            bool notToReindex = _indexedQueueRecordsToReindex.Count > 0
                ? !_indexedQueueRecordsToReindex.Where(r => string.Equals(r.Id, indexedQueueRecord.Id)).Any()
                : true;

            // The record is built before this check but is pushed only when the document carries a
            // queue id.
            if (!String.IsNullOrEmpty(document.sQueueId) && notToReindex)
            {
                _indexedQueueRecordsToRemove.Push(indexedQueueRecord);
            }
        }


        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public void AddReindexIndexedQueueRecord(Document document)
        {
            if (!String.IsNullOrEmpty(document.sQueueId))
            {
                // Reindex records get the ToReindex status here and no StartedOn value.
                _indexedQueueRecordsToReindex.Push(new IndexedQueueRecord(document.sQueueId) { Status = IndexedQueueRecord.Statuses.ToReindex });
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public void RemoveIndexedQueueRecords(IEnumerable<Document> documents)
        {
            // Each document goes through the single-record rule, including the reindex check.
            foreach (Document document in documents)
            {
                RemoveIndexedQueueRecord(document);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public void AddReindexIndexedQueueRecords(IEnumerable<Document> documents)
        {
            foreach (Document document in documents)
            {
                AddReindexIndexedQueueRecord(document);
            }
        }


        /// <summary>
        /// Dispatches to the matching flush; a value outside the three actions gives null rather
        /// than an empty list.
        /// </summary>
        public List<IndexedQueueRecord> FlushIndexedQueueRecords(QueueRecordAction action)
        {
            switch (action)
            {
                case QueueRecordAction.Update:
                    return FlushIndexedQueueRecords();
                case QueueRecordAction.Reindex:        
                    return FlushIndexedQueueRecordsToReindex();
                case QueueRecordAction.Remove:
                    return FlushIndexedQueueRecordsToRemove();
            }
            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public void AddIndexedQueueRecords(List<IndexedQueueRecord> queueRecords, QueueRecordAction queueRecordAction)
        {
            Helper.ThrowIfNull(queueRecords, "queueRecords");

            switch (queueRecordAction)
            {
                case QueueRecordAction.Update:
                    // PushRange puts the last array element on top, so a page pushed back after a
                    // failed send is the first one taken by the next flush, with its order
                    // reversed.
                    _indexedQueueRecords.PushRange(queueRecords.ToArray());
                    break;
                case QueueRecordAction.Reindex:
                    _indexedQueueRecordsToReindex.PushRange(queueRecords.ToArray());
                    break;
                case QueueRecordAction.Remove:
                    _indexedQueueRecordsToRemove.PushRange(queueRecords.ToArray());
                    break;
            }
        }

        /// <summary>
        /// Selects which of the three stacks a flush or push-back uses.
        /// </summary>
        public enum QueueRecordAction
        {
            Update,
            Reindex,
            Remove
        }
    }    
}
