/*
 * Periodic task that drains IndexLog into Solr. Each cycle handles updates, then reindexes, then
 * removals. For each action it keeps taking pages and sending them until the log is empty or a
 * send fails; a failed page is pushed back and retried on a later cycle. An exception in one
 * action skips the remaining actions until the next cycle, and a Period of zero or less runs one
 * cycle.
 */
using ArasES_Helpers;
using ArasES_Models;
using ArasES_TaskManager;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyveRel
{
    public class IndexReporter : RuntimeAppTask
    {
        public IndexReporter(string sTaskName) : base(sTaskName)
        {
        }

        public override void Run()
        {
            RuntimeContext runtimeContext = (RuntimeContext)appContext;
            runtimeContext.WriteLogMsg("Enter", AppConst.LogSeverity.DEBUG, "Run");

            if (!_bIsRunning)
            {
                runtimeContext.WriteLogMsg(sTaskName + " task is inactive.", AppConst.LogSeverity.WARN, "Run");
                runtimeContext.WriteLogMsg("Depart", AppConst.LogSeverity.DEBUG, "Run");
                return;
            }

            // Period, in seconds, is read only after the active check.
            iPeriod = runtimeContext.GetParameter<int>(sTaskName, "Period");
            while (bIsRunning)
            {
                try
                {
                    processIndexedQueueRecords(runtimeContext, IndexLog.QueueRecordAction.Update);
                    processIndexedQueueRecords(runtimeContext, IndexLog.QueueRecordAction.Reindex);
                    processIndexedQueueRecords(runtimeContext, IndexLog.QueueRecordAction.Remove);
                }
                catch (Exception ex)
                {
                    runtimeContext.WriteLogMsg(ex.Message, "Run");
                }
                if (iPeriod > 0)
                {
                    AppSleep.ForSeconds(iPeriod);
                }
                else
                {
                    bIsRunning = false;
                }
            }

            runtimeContext.WriteLogMsg("Depart", AppConst.LogSeverity.DEBUG, "Run");
        }

        private static void processIndexedQueueRecords(RuntimeContext runtimeContext, IndexLog.QueueRecordAction queueRecordAction)
        {
            if (runtimeContext == null)
            {
                return;
            }

            List<IndexedQueueRecord> queueRecords;
            bool operationResult = false;

            do
            {
                // Each pass takes at most one page, so a backlog of 250 records needs three
                // successful sends and a final empty flush to end the loop.
                queueRecords = IndexLog.Instance.FlushIndexedQueueRecords(queueRecordAction);
                if (queueRecords.Count > 0)
                {
                    switch (queueRecordAction)
                    {
                        case IndexLog.QueueRecordAction.Remove:
                            runtimeContext.solrQueueHelper.RemoveQueueRecords(queueRecords);
                            operationResult = runtimeContext.solrQueueHelper.SendSolrDelete();
                            break;
                        case IndexLog.QueueRecordAction.Update:
                        // Updates and reindexes are both written as Solr updates; only the stack
                        // they were flushed from differs.
                        case IndexLog.QueueRecordAction.Reindex:
                            runtimeContext.solrQueueHelper.UpdateQueueRecords(queueRecords);
                            operationResult = runtimeContext.solrQueueHelper.SendSolrUpdate();
                            break;
                    }
                }
                else
                {
                    // An empty page counts as success, and that ends the loop through the Count
                    // check below.
                    operationResult = true;
                }

                if (!operationResult)
                {
                    // The failed page goes back onto its own stack and the loop stops, so it is
                    // retried no sooner than the next cycle.
                    IndexLog.Instance.AddIndexedQueueRecords(queueRecords, queueRecordAction);
                    runtimeContext.WriteLogMsg(String.Format(CultureInfo.InvariantCulture, "Returned to the storage {0} queue records as Solr delete or update was unsucessfull (operation {1}).", queueRecords.Count, queueRecordAction), AppConst.LogSeverity.WARN, "processIndexedQueueRecords");
                }
            } while (operationResult && queueRecords.Count > 0);
        }
    }
}
