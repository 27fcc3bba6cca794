/*
 * Periodic task that rebuilds the in-memory file processor list from Solr. Each pass reads the
 * processors stored in Solr and asks each one's Url for its current load. It keeps only those that
 * answered and whose LastUpdated falls within the last two minutes, and the survivors replace the
 * contents of FileProcessorsStorage, which FileProcessorsBalancer draws from. A failing pass is
 * logged and the loop goes on, and a Period of zero or less runs a single pass.
 */
using ArasES_Helpers;
using ArasES_Models;
using ArasES_TaskManager;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyveRel
{
    public class FileProcessorsManager:RuntimeAppTask
    {
        public FileProcessorsManager(string taskName) : base(taskName)
        {

        }

        public override void Run()
        {
            WorkflowContext wfContext = new WorkflowContext();
            try
            {
                wfContext.Init();
                wfContext.WriteLogMsg("Enter", AppConst.LogSeverity.DEBUG, "Run");
                // Period is in seconds, as passed to AppSleep.ForSeconds below.
                iPeriod = wfContext.GetParameter<int>(sTaskName, "Period");
                if (_bIsRunning)
                {
                    while (bIsRunning)
                    {
                        try
                        {
                            // The cutoff is recomputed on every pass, so staleness is measured
                            // against the current time.
                            long updateTimeLimit = getMinLastUpdatedTime(2);
                            List<FileProcessor> tempFileProcessors = new List<FileProcessor>();
                            List<FileProcessor> solrFileProcessors = ArasHelper.GetFileProcessorsFromItem(wfContext.solrHelper.GetFileProcessors());
                            wfContext.WriteLogMsg(string.Format("Found {0} FileProcessor(s) in Solr.", solrFileProcessors.Count), AppConst.LogSeverity.INFO, "Run");
                            for (int i = 0; i < solrFileProcessors.Count; i++)
                            {
                                int currentFPPower = wfContext.fileProcessorHelper.GetFileProcessorStatus(solrFileProcessors[i].Url);
                                // A negative status means the processor did not respond, so it is
                                // left out of this pass.
                                if (currentFPPower >=0)
                                {
                                    solrFileProcessors[i].CurrentFPInstancePower = currentFPPower;
                                    // Agent power is the spare capacity: with MaxInstancePower 10
                                    // and a reported load of 3 it becomes 7.
                                    solrFileProcessors[i].CurrentAgentInstancePower = solrFileProcessors[i].MaxInstancePower - currentFPPower;
                                    if (solrFileProcessors[i].LastUpdated > updateTimeLimit)
                                    {
                                        tempFileProcessors.Add(solrFileProcessors[i]);
                                    }
                                    else
                                    {
                                        wfContext.WriteLogMsg(string.Format("FileProcessor {0} have been updated more than 2 mins ago.", solrFileProcessors[i].Url), AppConst.LogSeverity.WARN, "Run");
                                    }
                                        }
                                else
                                {
                                    wfContext.WriteLogMsg(string.Format("FileProcessor {0} isn't responding.", solrFileProcessors[i].Url), AppConst.LogSeverity.WARN, "Run");
                                }
                            }
                            // Replaces the whole list, so a pass where no processor qualifies
                            // empties the storage.
                            FileProcessorsStorage.Instance.Reload(tempFileProcessors);
                            wfContext.WriteLogMsg("FileProcessors list has been reloaded.", AppConst.LogSeverity.INFO, "Run");
                        }
                        catch (Exception ex)
                        {
                            wfContext.WriteLogMsg(ex.Message, AppConst.LogSeverity.ERROR, "Run");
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
                }
                else
                {
                    wfContext.WriteLogMsg(sTaskName + " task is inactive.", AppConst.LogSeverity.WARN, "Run");
                    wfContext.WriteLogMsg("Depart", AppConst.LogSeverity.DEBUG, "Run");
                    return;
                }
            }
            catch (Exception ex)
            {
                wfContext.WriteLogMsg(ex.Message, AppConst.LogSeverity.ERROR, "Run");
            }

            // Reached after the loop ends or after a setup error; the inactive branch above
            // returns without reaching it.
            wfContext.Finit();

            wfContext.WriteLogMsg("Depart", AppConst.LogSeverity.DEBUG, "Run");
        }

        private static long getMinLastUpdatedTime(int minutes)
        {
            // Unix time in milliseconds for now minus the given minutes; with 2 it is 120000 less
            // than the current value, and LastUpdated is compared against it in that unit.
            return Convert.ToInt64(DateTime.UtcNow.AddMinutes(-minutes).Subtract(DateTime.UnixEpoch).TotalMilliseconds);
        }
    }
}
