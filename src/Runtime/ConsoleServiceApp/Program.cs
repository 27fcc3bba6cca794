/*
 * Builds the runtime context, creates one task per valid runtime entry by reflection, initializes
 * each, runs them on background threads, and blocks the main thread until a stop signal. In async
 * mode each task gets its own thread; otherwise one thread runs them one after another. On stop,
 * each task's Shutdown is called, the gathered logs are pushed and the context is finished.
 */
using ArasES_TaskManager;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace CyveRel
{
    // The start of the service: the tasks of the runtime list, run with the service's context and stopped on Ctrl+C or SIGTERM.
    public static class Program
    {
        public static void Main()
        {
            RuntimeContext runtimeContext = new RuntimeContext();
            runtimeContext.Init();

            RuntimeAssemblies runtimeAssemblies = new RuntimeAssemblies();
            List<AppTask> lstTasks = new List<AppTask>();
            foreach (Dictionary<string, object> dictRuntime in runtimeContext.runtimeList)
            {
                if (!RuntimeContext.isRuntimeValid(dictRuntime))
                {
                    continue;
                }

                string sAssemblyName = (string)dictRuntime[RuntimeContext.TASK_ASSEMBLY];
                // The type name is the assembly name, a dot and the runtime name, so assembly Foo
                // with runtime Crawler gives Foo.Crawler.
                Type type = runtimeAssemblies.GetAssembly(sAssemblyName).GetType(sAssemblyName + "." + dictRuntime[RuntimeContext.TASK_RUNTIME]);
                // The task type needs a constructor that takes the task name.
                AppTask appTask = (AppTask)Activator.CreateInstance(type, dictRuntime[RuntimeContext.TASK_NAME]);

                runtimeContext.WriteLogMsg("Starting task: " + dictRuntime[RuntimeContext.TASK_NAME], AppConst.LogSeverity.INFO, "Main", "Program");
                appTask.Init(runtimeContext);
                lstTasks.Add(appTask);
            }

            if (string.Equals(runtimeContext.runtimeMode, RuntimeContext.RUNTIME_MODE_ASYNC))
            {
                foreach (AppTask appTask in lstTasks)
                {
                    // Background threads do not keep the process alive, so the process ends once
                    // Main returns.
                    new Thread(appTask.Run) { IsBackground = true }.Start();
                }
            }
            else
            {
                // Each Run blocks the next one, so in this mode a Run that never returns keeps the
                // later tasks from starting.
                new Thread(() => lstTasks.ForEach(appTask => appTask.Run())) { IsBackground = true }.Start();
            }

            ManualResetEventSlim stopEvent = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps Ctrl+C from ending the process at once, so the shutdown steps
                // below still run.
                e.Cancel = true;
                stopEvent.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                // Likewise for SIGTERM: the default termination is cancelled so that Main can
                // finish its shutdown.
                context.Cancel = true;
                stopEvent.Set();
            }))
            {
                stopEvent.Wait();
            }

            // Shutdown is called without waiting for the Run threads to end.
            foreach (AppTask appTask in lstTasks)
            {
                appTask.Shutdown();
            }
            runtimeContext.PushLogs();
            runtimeContext.Finit();
        }
    }
}
