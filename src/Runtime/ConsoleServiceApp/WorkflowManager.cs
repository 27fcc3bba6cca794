/*
 * Drives the crawler workflows for this agent's scenario. At startup Run waits, builds user codes
 * from Solr and Aras, pushes pending user documents, initialises group storage, and resets Solr
 * queue records left InProgress. After that it loops every 30 seconds: it pushes user documents,
 * drops tracked state for removed scenario elements, and calls tryStartCrawler for each valid
 * element. tryStartCrawler compares the element's next and current actions with the state in
 * runtimeContext.crawlersStates, then updates Aras, changes that state, or calls startCrawler.
 * startCrawler runs one iteration on its own thread and tracks the workflow in a locked list that
 * ShutdownSubProcesses walks.
 */
using ArasES_Helpers;
using ArasES_Models;
using ArasES_TaskManager;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading;

namespace CyveRel
{
    public class WorkflowManager : RuntimeAppTask
    {
        private const string _sIterationStartedPattern = "Started an iteration for the {0} {1}.";
        private const string _sIterationFinishedPattern = "Finished an iteration for the {0} {1}.";
        /// <summary>
        /// Builds the full type name from the assembly name, a dot and the runtime name. That name
        /// is then looked up inside the assembly of the same name.
        /// </summary>
        private const string _sTypePattern = "{0}.{1}";
        private const string _sEmptyScenarioMessage = "Warning! Scenario is empty.";

        /// <summary>
        /// Seconds Run waits before its startup steps.
        /// </summary>
        private const int WorkflowManagerDelay = 10;
        /// <summary>
        /// Seconds between passes of Run's main loop.
        /// </summary>
        private const int WorkflowManagerPeriod = 30;

        private RuntimeAssemblies _runtimeAssemblies = null;
        /// <summary>
        /// Holds the workflows currently running on crawler threads. Every access locks the list
        /// itself, because crawler threads add and remove entries while ShutdownSubProcesses may be
        /// iterating it.
        /// </summary>
        private List<WorkflowInterface> _lstWorkflowInterfaces = new List<WorkflowInterface>();

        public WorkflowManager(string sTaskName) : base(sTaskName)
        {
            _runtimeAssemblies = new RuntimeAssemblies();
        }

        /// <summary>
        /// Decides what to do on this pass for one element. It looks the id up in a fresh Scenario
        /// snapshot, so an element that is no longer loaded is skipped.
        /// </summary>
        private void tryStartCrawler(string sScenarioElementId, RuntimeContext runtimeContext)
        {
            ScenarioElement scenarioElement =
                Scenario.Instance.scenarioElements.Find(sc => string.Equals(sc.Id, sScenarioElementId));

            if (scenarioElement == null)
            {
                return;
            }

            bool bIsTimeToStart = false;

            // Adds an entry for the element to the shared StateLog, which StateReporter flushes to
            // Aras. This happens on every pass, before any branch returns.
            StateLog.Instance.Add(scenarioElement.Id, 0, 0);

            // A pending next action (not empty and not a single space) is handled only when the
            // tracked state is not New. Each next-action branch returns, so none of them reaches
            // the period-based start below.
            if (!string.Equals(runtimeContext.crawlersStates.Get(scenarioElement.Id), "New") &&
               !string.IsNullOrEmpty(scenarioElement.sNextAction) && !string.Equals(scenarioElement.sNextAction, " "))
            {
                // The stop is reported to Aras only once. After the state becomes Stop current
                // iteration, the second condition is false, and later passes fall through to the
                // final state comparison.
                if (scenarioElement.HasNextAction("Stop current iteration") &&
                    !string.Equals(runtimeContext.crawlersStates.Get(scenarioElement.Id), "Stop current iteration"))
                {
                    runtimeContext.arasHelper
                        .ImmediatelyUpdateCrawlerState(scenarioElement.Id, "Run", " ", DateTime.Now, DateTime.Now, false, true, false);
                    runtimeContext.crawlersStates.Set(scenarioElement.Id, "Stop current iteration", null);

                    return;
                }

                // Run as the next action is reported only while the element is in Wait. The state
                // stays Wait and no thread is started here.
                if (scenarioElement.HasNextAction("Run")
                    && string.Equals(runtimeContext.crawlersStates.Get(scenarioElement.Id), "Wait"))
                {
                    runtimeContext.arasHelper
                        .ImmediatelyUpdateCrawlerState(scenarioElement.Id, scenarioElement.sNextAction, " ");
                    runtimeContext.crawlersStates.Set(scenarioElement.Id, "Wait", null);

                    return;
                }

                // Resume reports Run to Aras and stores Run as the state without starting a
                // thread.
                if (scenarioElement.HasNextAction("Resume"))
                {
                    runtimeContext.arasHelper
                        .ImmediatelyUpdateCrawlerState(scenarioElement.Id, "Run",
                            " ", DateTime.Now, null, false, true, false);
                    runtimeContext.crawlersStates.Set(scenarioElement.Id, "Run", null);

                    return;
                }

                // Restart starts an iteration at once. startCrawler then overwrites the Restart
                // state with Run and a new start time.
                if (scenarioElement.HasNextAction("Restart"))
                {
                    runtimeContext.crawlersStates.Set(scenarioElement.Id, "Restart", null);
                    startCrawler(scenarioElement, runtimeContext);

                    return;
                }

                // Any other next action is reported and stored once. While the stored state equals
                // that action, later passes do nothing.
                if (!string.Equals(runtimeContext.crawlersStates.Get(scenarioElement.Id),
                    scenarioElement.sNextAction))
                {
                    runtimeContext.arasHelper
                        .ImmediatelyUpdateCrawlerState(scenarioElement.Id, scenarioElement.sNextAction,
                            " ", DateTime.Now, null, false, true, false);
                    runtimeContext.crawlersStates.Set(scenarioElement.Id, scenarioElement.sNextAction, null);
                }

                return;
            }
            else if (!string.Equals(runtimeContext.crawlersStates.Get(scenarioElement.Id), "New") &&
                !scenarioElement.HasCurrentAction("Restart"))
            {
                // && binds tighter than ||, so this reads as (Run with no recorded start time) or
                // (Resume with a finished iteration). Either case starts immediately.
                if (scenarioElement.HasCurrentAction("Run") &&
                    runtimeContext.crawlersStates.GetStartTime(sScenarioElementId) == null ||
                    (scenarioElement.HasCurrentAction("Resume") &&
                     scenarioElement.bIsIterationFinished))
                {
                    bIsTimeToStart = true;
                }
                else if (scenarioElement.HasCurrentAction("Run"))
                {
                    // A Run element restarts on schedule only from Wait or Stop current iteration,
                    // once IsTimeToStart accepts its iPeriod. Any other state, such as a running
                    // Run, ends the pass.
                    if (string.Equals(runtimeContext.crawlersStates.Get(scenarioElement.Id), "Wait") ||
                        string.Equals(runtimeContext.crawlersStates.Get(scenarioElement.Id), "Stop current iteration"))
                    {
                        if (runtimeContext.crawlersStates.IsTimeToStart(sScenarioElementId, scenarioElement.iPeriod))
                        {
                            bIsTimeToStart = true;
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            else
            {
                // Reached when the state is New, or when the current action is Restart and no next
                // action is pending. In both cases the element starts at once.
                bIsTimeToStart = true;
            }

            if (bIsTimeToStart)
            {
                startCrawler(scenarioElement, runtimeContext);
            }
        }

        private void startCrawler(ScenarioElement scenarioElement, RuntimeContext runtimeContext)
        {
            // The element is marked Run with a UTC start time before the thread exists. This way
            // the next pass sees Run and does not start a second thread for the same iteration.
            runtimeContext.crawlersStates.Set(scenarioElement.Id, "Run", DateTime.UtcNow);
            // A new foreground thread runs the iteration, and the caller returns without joining
            // it.
            Thread crawlerThread = new Thread(() =>
            {
                bool bIsIterationFinished = false;
                bool bRunWasAborted = false;
                DateTime? startTime = null;
                WorkflowInterface workflowInterface = null;

                try
                {
                    bIsIterationFinished = false;
                    bRunWasAborted = false;

                    // The stored UTC start time is converted to local time, which matches the
                    // DateTime.Now end time sent when the iteration finishes.
                    startTime = runtimeContext.crawlersStates.GetStartTime(scenarioElement.Id)?.ToLocalTime();
                    runtimeContext.arasHelper
                                .ImmediatelyUpdateCrawlerState(scenarioElement.Id, "Run",
                                    " ", startTime, null, bIsIterationFinished, true, bRunWasAborted);

                    // If no assembly is found, nothing runs and nothing is logged, and the finally
                    // block puts the element back into Wait.
                    Assembly assemblyToUse = _runtimeAssemblies.GetAssembly(scenarioElement.sAssemblyName);

                    if (assemblyToUse != null)
                    {
                        // If the type is missing, GetType returns null and CreateInstance throws.
                        // The catch block then marks the element New.
                        Type type = assemblyToUse.GetType(string.Format(_sTypePattern, scenarioElement.sAssemblyName, scenarioElement.sRuntimeName));
                        WorkflowContext runningContext = new WorkflowContext();

                        runningContext.Init();
                        // The workflow receives its id, paging and threads_count as strings, plus
                        // the raw sParameters string when that is not empty.
                        runningContext.AddWorkflowData("id", scenarioElement.Id);
                        runningContext.AddWorkflowData("paging", scenarioElement.iPaging.ToString());
                        runningContext.AddWorkflowData("threads_count", scenarioElement.iThreads.ToString());

                        if (!string.IsNullOrEmpty(scenarioElement.sParameters))
                        {
                            runningContext.AddWorkflowData(scenarioElement.sParameters);
                        }

                        // The type needs a public constructor that takes a WorkflowContext and
                        // must implement WorkflowInterface; otherwise creation or the cast throws
                        // into the catch.
                        workflowInterface = (WorkflowInterface)Activator.CreateInstance(type, runningContext);
                        lock (_lstWorkflowInterfaces)
                        {
                            // The workflow is registered before Run, so ShutdownSubProcesses can
                            // reach it during the iteration.
                            _lstWorkflowInterfaces.Add(workflowInterface);
                        }
                        appContext.WriteLogMsg(string.Format(_sIterationStartedPattern,
                                                             scenarioElement.Id,
                                                             scenarioElement.sRuntimeName),
                                                             AppConst.LogSeverity.DEBUG,
                                                             "startCrawler",
                                                             "");
                        // Run blocks this thread for the whole iteration. A false result is sent
                        // to Aras as an aborted run.
                        bIsIterationFinished = workflowInterface.Run();
                        bRunWasAborted = !bIsIterationFinished;
                        runningContext.Finit();

                        runtimeContext.arasHelper
                            .ImmediatelyUpdateCrawlerState(scenarioElement.Id, "Run",
                                " ", startTime, DateTime.Now, bIsIterationFinished, false, bRunWasAborted);
                        appContext.WriteLogMsg(string.Format(_sIterationFinishedPattern,
                                                             scenarioElement.Id,
                                                             scenarioElement.sRuntimeName),
                                                             AppConst.LogSeverity.DEBUG,
                                                             "startCrawler",
                                                             "");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception marks the element New, and the finally block keeps that state.
                    // On the next pass, tryStartCrawler takes its final else and starts the
                    // element again.
                    runtimeContext.crawlersStates.Set(scenarioElement.Id, "New", null);
                    appContext.WriteLogMsg(ex.Message, AppConst.LogSeverity.ERROR, "startCrawler", "");
                }
                finally
                {
                    lock (_lstWorkflowInterfaces)
                    {
                        // The workflow is removed on every exit path. When it was never created,
                        // the reference is null and no entry matches.
                        _lstWorkflowInterfaces.Remove(workflowInterface);
                    }
                    // Apart from the New case, the element returns to Wait, which makes it
                    // eligible for the periodic restart while its current action is Run.
                    if (!string.Equals(runtimeContext.crawlersStates.Get(scenarioElement.Id), "New"))
                    {
                        runtimeContext.crawlersStates.Set(scenarioElement.Id, "Wait", null);
                    }
                }
            });
            crawlerThread.Start();
        }

        /// <summary>
        /// Builds the user-to-code map in UsersStorage in two phases. First it loads codes already
        /// stored in Solr, in pages of 2000. Then it pages through Aras users and calculates a code
        /// for each user that still has none.
        /// </summary>
        private void calculateUserCodes()
        {
            RuntimeContext runtimeContext = (RuntimeContext)appContext;

            UsersStorage.Instance.Init(runtimeContext.solrQueueHelper);

            int iUsersCount = 0;
            int iUsersRetrieved = 0;
            int iSolrUsersCount = 0;
            int iNewCodesCount = 0;

            do
            {
                runtimeContext.WriteLogMsg("Started getting users from Solr.", AppConst.LogSeverity.INFO, "calculateUserCodes", "");
                Dictionary<string, int> dictSolrUsers = ArasHelper.GetUsersFromItem(runtimeContext.solrQueueHelper.GetUsers(UsersStorage.Instance.QueueTypeFieldName,
                    UsersStorage.Instance.CodeFieldName, 2000, iUsersRetrieved), UsersStorage.Instance.CodeFieldName);

                // Paging stops at the first empty page, and the offset grows by 2000 each time.
                // Example: 4500 distinct users are read from offsets 0, 2000 and 4000 (2000, 2000
                // and 500 users), and then an empty page at 6000 ends the loop.
                iUsersCount = dictSolrUsers.Count;
                iSolrUsersCount += iUsersCount;

                runtimeContext.WriteLogMsg(string.Format("Received {0} users from Solr.",
                    iUsersCount), AppConst.LogSeverity.INFO, "calculateUserCodes", "");

                iUsersRetrieved += 2000;

                foreach (KeyValuePair<string, int> kvpUser in dictSolrUsers)
                {
                    bool bIsAdded = true;

                    // GetCode returns -1 when the user has no code. Only then is AddUser called,
                    // so an already known user keeps bIsAdded true and is not logged.
                    if (UsersStorage.Instance.GetCode(kvpUser.Key) == -1)
                    {
                        bIsAdded = UsersStorage.Instance.AddUser(kvpUser.Key, kvpUser.Value);
                    }

                    if (!bIsAdded)
                    {
                        runtimeContext.WriteLogMsg(string.Format("Couldn't add to the dictionary a User with id={0} and code={1}.",
                                                                    kvpUser.Key, kvpUser.Value), AppConst.LogSeverity.ERROR, "calculateUserCodes", "");
                    }
                }
            } while (iUsersCount > 0);

            //If no users have been received from Solr, clear storage from previously created codes
            if (iSolrUsersCount == 0)
            {
                UsersStorage.Instance.ClearUserCodes();
            }

            // Runs after all Solr codes are loaded or cleared and before any new code is
            // calculated in the Aras phase.
            UsersStorage.Instance.CalculateTopCodeValue();

            // The seeded World entry belongs to the first batch only, because the list is cleared
            // after each page. It also makes the first count at least 1, so at least two Aras
            // pages are always requested.
            List<string> lstUsers = new List<string> { "World" };
            int iPage = 1;

            do
            {
                runtimeContext.WriteLogMsg("Started getting users from Aras.",
                    AppConst.LogSeverity.INFO, "calculateUserCodes", "");
                // Aras pages are numbered from 1 with 2000 users each. The loop ends after a page
                // that adds no users.
                lstUsers.AddRange(runtimeContext.arasHelper.GetUsers(iPage, 2000));
                iUsersCount = lstUsers.Count;
                runtimeContext.WriteLogMsg(string.Format("Received {0} users from Aras.", iUsersCount), AppConst.LogSeverity.INFO, "calculateUserCodes", "");
                iNewCodesCount = 0;
                iPage++;

                foreach (string userId in lstUsers)
                {
                    if (UsersStorage.Instance.GetCode(userId) != -1)
                    {
                        continue;
                    }

                    UsersStorage.Instance.TryCalcNewCode(userId);
                    // The counter rises for every attempt, whether or not TryCalcNewCode produced
                    // a code.
                    iNewCodesCount++;
                }

                lstUsers.Clear();

                if (iNewCodesCount > 0)
                {
                    runtimeContext.WriteLogMsg(string.Format("Calculated codes for {0} users.", iNewCodesCount),
                        AppConst.LogSeverity.DEBUG, "calculateUserCodes", "");
                }
            } while (iUsersCount > 0);
        }

        /// <summary>
        /// Sends pending user documents from UsersStorage to Solr one flushed batch at a time. It
        /// stops when a flush returns nothing or a Solr update fails.
        /// </summary>
        private void pushUsersDocumentsToSolr()
        {
            RuntimeContext runtimeContext = (RuntimeContext)appContext;

            int iUsersCount = 0;

            do
            {
                List<Document> lstUserDocuments = UsersStorage.Instance.FlushUsersDocuments();

                iUsersCount = lstUserDocuments.Count;

                if (iUsersCount > 0)
                {

                    runtimeContext.WriteLogMsg(string.Format("Started adding {0} users to Solr.", iUsersCount),
                        AppConst.LogSeverity.INFO, "pushUsersDocumentsToSolr", "");

                    foreach (Document doc in lstUserDocuments)
                    {
                        runtimeContext.solrQueueHelper.UpdateSet(doc.sId, doc.lstProperties);
                    }

                    // Documents reach PushTempUsers only after Solr accepts the batch. On failure
                    // they are handed back to the storage and the loop ends, leaving them for the
                    // next call; the main loop calls this on every pass.
                    if (runtimeContext.solrQueueHelper.SendSolrUpdate())
                    {
                        UsersStorage.Instance.PushTempUsers(lstUserDocuments);

                        runtimeContext
                            .WriteLogMsg(string.Format("Added {0} new users to Solr.", iUsersCount),
                            AppConst.LogSeverity.INFO, "pushUsersDocumentsToSolr", "");

                        lstUserDocuments.Clear();
                    }
                    else
                    {
                        UsersStorage.Instance.ReturnUsersDocuments(lstUserDocuments);
                        runtimeContext.WriteLogMsg(string.Format("Returned to the storage {0} users as Solr update was unsuccessful.", iUsersCount),
                            AppConst.LogSeverity.WARN, "pushUsersDocumentsToSolr", "");
                        break;
                    }
                }
            } while (iUsersCount > 0);
        }

        /// <summary>
        /// Resets Solr queue records left InProgress back to NotStarted, at most 1000 per round. It
        /// repeats until a query finds none or an update fails. Each update sends a record that
        /// carries only the id and the new status.
        /// </summary>
        private void moveQueueItemsToNotStartedState()
        {
            const int queueRecordsRetrievingLimit = 1000;
            List<IndexedQueueRecord> inProgressQueueRecords;
            RuntimeContext runtimeContext = (RuntimeContext)appContext;

            do
            {
                inProgressQueueRecords = runtimeContext.solrQueueHelper.GetInProgressQueueRecords(queueRecordsRetrievingLimit);

                if (inProgressQueueRecords.Count > 0)
                {
                    runtimeContext.WriteLogMsg($"Found {inProgressQueueRecords.Count} queue records with InProgress state.",
                        AppConst.LogSeverity.INFO, "moveQueueItemsToNotStartedState", "");

                    foreach (IndexedQueueRecord queueRecord in inProgressQueueRecords)
                    {
                        runtimeContext.solrQueueHelper.UpdateQueueRecord(new IndexedQueueRecord(queueRecord.Id) { Status = IndexedQueueRecord.Statuses.NotStarted });
                    }

                    if (runtimeContext.solrQueueHelper.SendSolrUpdate())
                    {
                        runtimeContext.WriteLogMsg($"Moved {inProgressQueueRecords.Count} queue records " +
                            "from InProgress " +
                            "to NotStarted state.",
                            AppConst.LogSeverity.INFO, "moveQueueItemsToNotStartedState", "");
                    }
                    else
                    {
                        // A failed update ends the reset so the same records are not queried again
                        // in a tight loop.
                        break;
                    }
                }
            } while (inProgressQueueRecords.Count > 0);
        }

        public override void Run()
        {
            appContext.WriteLogMsg("Enter", AppConst.LogSeverity.VERBOSE, "Run", "");

            if (!_bIsRunning)
            {
                appContext.WriteLogMsg($"{sTaskName} task is inactive.", AppConst.LogSeverity.DEBUG, "Run", "");
                appContext.WriteLogMsg("Depart", AppConst.LogSeverity.VERBOSE, "Run", "");
                return;
            }

            AppSleep.ForSeconds(WorkflowManagerDelay);

            RuntimeContext runtimeContext = (RuntimeContext)appContext;

            // A Solr connection failure is only logged, and the startup steps below still run.
            if (!runtimeContext.solrQueueHelper.bIsReady)
            {
                appContext.WriteLogMsg("Couldn't connect to the Solr Cluster Service.", AppConst.LogSeverity.ERROR, "Run", "");
            }

            // Codes are calculated before the first push, and queue records are reset before the
            // loop can start any crawler thread.
            calculateUserCodes();
            pushUsersDocumentsToSolr();
            UserGroupsStorage.Instance.Init(runtimeContext.solrQueueHelper);
            moveQueueItemsToNotStartedState();

            while (bIsRunning)
            {
                // Each pass retries user documents still pending, for example those handed back
                // after a failed Solr update.
                pushUsersDocumentsToSolr();
                // Both lists are copies taken from the Scenario singleton. The removal list is not
                // cleared here, so the same ids are removed again on every pass until the next
                // LoadScenario.
                List<ScenarioElement> lstScenarioElements = Scenario.Instance.scenarioElements;
                List<ScenarioElement> lstScenarioElementsToRemove = Scenario.Instance.scenarioElementsToRemove;

                if (lstScenarioElementsToRemove.Count > 0)
                {
                    foreach (ScenarioElement scenarioElementToRemove in lstScenarioElementsToRemove)
                    {
                        runtimeContext.crawlersStates.Remove(scenarioElementToRemove.Id);
                    }
                }

                if (lstScenarioElements != null && lstScenarioElements.Count > 0)
                {
                    foreach (ScenarioElement scenarioElement in lstScenarioElements)
                    {
                        // Elements that fail validation are skipped without logging.
                        if (ScenarioElement.isScenarioElementValid(scenarioElement))
                        {
                            tryStartCrawler(scenarioElement.Id, runtimeContext);
                        }
                    }
                }
                else
                {
                    appContext.WriteLogMsg(_sEmptyScenarioMessage, AppConst.LogSeverity.WARN, "Run", "");
                }

                AppSleep.ForSeconds(WorkflowManagerPeriod);
            }

            // Reached only after bIsRunning is cleared, which releases the runtime context once
            // the loop ends.
            runtimeContext.Finit();
            appContext.WriteLogMsg("Depart", AppConst.LogSeverity.VERBOSE, "Run", "");
        }

        /// <summary>
        /// Clears the stop flag of every workflow still registered by a crawler thread and closes
        /// its Solr connection. It holds the list lock so threads cannot add or remove entries
        /// during the walk.
        /// </summary>
        public override void ShutdownSubProcesses()
        {
            lock (_lstWorkflowInterfaces)
            {
                foreach (WorkflowInterface workflowInterface in _lstWorkflowInterfaces)
                {
                    workflowInterface.bIsRunning = false;
                    ((WorkflowContext)workflowInterface).solrHelper.CloseConnection();
                }
            }
        }
    }
}
