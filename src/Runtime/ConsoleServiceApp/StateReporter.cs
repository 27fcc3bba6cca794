/*
 * Runs as a periodic task. On each pass it rereads its Period parameter, sends the crawler state
 * records flushed from StateLog to Aras, and reports this agent's state. A period of zero or less
 * sends once and stops the loop.
 */
using ArasES_Models;
using ArasES_TaskManager;
using System.Collections.Generic;

namespace CyveRel
{
    public class StateReporter : RuntimeAppTask
    {
        public StateReporter(string sTaskName) : base(sTaskName)
        {
        }

        public override void Run()
        {
            appContext.WriteLogMsg("Enter", AppConst.LogSeverity.VERBOSE, "Run", "");

            // An inactive task logs and returns without sending anything.
            if (!_bIsRunning)
            {
                appContext.WriteLogMsg(sTaskName + " task is inactive.", AppConst.LogSeverity.DEBUG, "Run", "");
                appContext.WriteLogMsg("Depart", AppConst.LogSeverity.VERBOSE, "Run", "");
                return;
            }

            while (bIsRunning)
            {
                // The period is read again on every pass, so a changed value applies from the next
                // cycle without restarting the task.
                iPeriod = ((RuntimeContext)appContext).GetParameter<int>(sTaskName, "Period");

                Dictionary<string, StateRecord> dictionaryToSend = StateLog.Instance.Flush();
                ((RuntimeContext)appContext).arasHelper.UpdateCrawlerState(dictionaryToSend);

                ((RuntimeContext)appContext).arasHelper
                    .UpdateAgentState(Scenario.AgentId);

                if (iPeriod > 0)
                {
                    AppSleep.ForSeconds(iPeriod);
                }
                else
                {
                    bIsRunning = false;
                }
            }

            appContext.WriteLogMsg("Depart", AppConst.LogSeverity.VERBOSE, "Run", "");
        }
    }
}
