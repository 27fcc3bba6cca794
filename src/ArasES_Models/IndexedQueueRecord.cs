/*
 * A queue record identified by its Solr id, with a processing status and an optional start time.
 * SolrHelper stores Status by enum name, so renaming a member changes the stored text.
 */
using System;

namespace ArasES_Models
{
    public class IndexedQueueRecord
    {
        public IndexedQueueRecord(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
        public Statuses Status { get; set; }
        public DateTime? StartedOn { get; set; }

        public enum Statuses
        {
            NotStarted,
            InprocessUpdate,
            ToReindex
        }
    }
}
