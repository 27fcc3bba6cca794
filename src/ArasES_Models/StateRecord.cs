/*
 * Progress of one crawler. ArasHelper.UpdateCrawlerState sends every field except bReset.
 */
using System;

namespace ArasES_Models
{
    public class StateRecord
    {
        public string Id { get; set; }
        public bool HasErrors { get; set; }
        public int iCurrentlyProcessed { get; set; }
        public int iTotalToProcess { get; set; }
        public DateTime dtLastUpdated { get; set; }
        public bool bReset { get; set; }
    }
}
