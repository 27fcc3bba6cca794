/*
 * Periodic task that calls ServiceLogger.PushLogs every Period seconds while the task is active.
 */
#region Using directives

using ArasES_Helpers;
using ArasES_Models;
using ArasES_TaskManager;

#endregion

namespace CyveRel
{
    public class LogReporter : RuntimeAppTask
    {
        public LogReporter(string sTaskName)
            : base(sTaskName)
        {
        }

        public override void Run()
        {
            RuntimeContext runtimeContext = (RuntimeContext)appContext;
            runtimeContext.WriteLogMsg("Enter", AppConst.LogSeverity.DEBUG, "Run");

            if (!_bIsRunning)
            {
                // Uses appContext directly; runtimeContext above is the same object after a cast.
                appContext.WriteLogMsg(sTaskName + " task is inactive.", AppConst.LogSeverity.WARN, "Run");
                appContext.WriteLogMsg("Depart", AppConst.LogSeverity.DEBUG, "Run");
                return;
            }

            iPeriod = runtimeContext.GetParameter<int>(sTaskName, "Period");
            while (bIsRunning)
            {
                ServiceLogger.Instance.PushLogs();
                // Unlike the other tasks here, a Period of zero or less does not stop the loop;
                // PushLogs is then called back to back with no pause.
                if (iPeriod > 0)
                {
                    AppSleep.ForSeconds(iPeriod);
                }
            }

            runtimeContext.WriteLogMsg("Depart", AppConst.LogSeverity.DEBUG, "Run");
        }
    }    
}
