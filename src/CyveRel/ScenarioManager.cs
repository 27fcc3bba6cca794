/*
 * Reloads the agent scenario through the context's Aras helper while the task is marked as
 * running. It re-reads its Period parameter on each pass and sleeps that many seconds between
 * loads.
 */
using ArasES_TaskManager;

namespace CyveRel
{
    public class ScenarioManager : RuntimeAppTask
    {
        public ScenarioManager(string sTaskName)
            : base(sTaskName)
        {
        }

        public override void Run()
        {
            appContext.WriteLogMsg("Enter");

            if (!bIsRunning)
            {
                appContext.WriteLogMsg(sTaskName + " task is inactive.", AppConst.LogSeverity.INFO);
                appContext.WriteLogMsg("Depart");
                return;
            }

            // When Shutdown clears bIsRunning, the loop ends only after the current sleep
            // finishes.
            while (bIsRunning)
            {
                // Requires the context to be a RuntimeContext; the cast throws otherwise.
                iPeriod = ((RuntimeContext)appContext).GetParameter<int>(sTaskName, "Period");
                Scenario.Instance.LoadScenario(((RuntimeContext)appContext).arasHelper);
                appContext.WriteLogMsg("Agent scenario has been loaded");

                // A Period of zero or less, such as from a missing parameter, makes this a single
                // load and ends the loop.
                if (iPeriod > 0)
                {
                    AppSleep.ForSeconds(iPeriod);
                }
                else
                {
                    bIsRunning = false;
                }
            }

            appContext.WriteLogMsg("Depart");
        }
    }
}
