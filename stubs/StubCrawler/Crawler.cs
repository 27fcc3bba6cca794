using ArasES_Models;
using ArasES_TaskManager;
using CyveRel;
using System;
using System.Linq;

namespace StubCrawler
{
    // Stand-in crawler plug-in (none ships with the agent service): the class that a scenario names by assembly
    // StubCrawler and runtime Crawler. Made with the running WorkflowContext, its Run reports progress through StateLog,
    // hands the queue ids of its parameter queue_ids to IndexLog, asks FileProcessorsBalancer for a file processor and
    // logs which. It is a WorkflowContext too, with its own helpers, as WorkflowManager.ShutdownSubProcesses takes it.
    public class Crawler : WorkflowContext, WorkflowInterface
    {
        public Crawler(WorkflowContext runningContext)
        {
            appContext = runningContext;
            bIsRunning = true;
            Init();
        }

        public ArasES_TaskManager.AppContext appContext { get; set; }

        public bool bIsRunning { get; set; }

        public bool Run()
        {
            WorkflowContext runningContext = (WorkflowContext)appContext;
            string sId = runningContext.workflowData["id"];
            string sQueueIds;
            runningContext.workflowData.TryGetValue("queue_ids", out sQueueIds);
            string[] arrQueueIds = (sQueueIds ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            StateLog.Instance.Add(sId, arrQueueIds.Length, 0);
            for (int i = 0; i < arrQueueIds.Length && bIsRunning; i++)
            {
                IndexLog.Instance.UpdateIndexedQueueRecord(new Document { sQueueId = arrQueueIds[i] });
                StateLog.Instance.Add(sId, arrQueueIds.Length, i + 1);
            }

            FileProcessor fileProcessor = FileProcessorsBalancer.Instance.GetFileProcessor(null);
            appContext.WriteLogMsg(string.Format("Crawler {0} handed {1} queue records to the index log; file processor: {2}.",
                                                 sId, arrQueueIds.Length, fileProcessor == null ? "none" : fileProcessor.Url),
                                   AppConst.LogSeverity.INFO, "Run", "StubCrawler.Crawler");

            return bIsRunning;
        }
    }
}
