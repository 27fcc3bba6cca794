/*
 * Each test builds a task from a new RuntimeContext and runs it, either once or on a thread. It
 * then checks what the task left behind: items of the Aras server, documents of the Solr queue
 * core, or shared singletons such as Scenario, StateLog, IndexLog and UsersStorage. Every test in
 * the class shares the servers of HostsFixture. Singletons keep their state from test to test, so
 * tests clear them first. A test that changes an Aras property restores it in a finally block,
 * because later tests read the same items.
 */
using ArasES_Helpers;
using ArasES_Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using StubHosts;
using Xunit;

namespace CyveRel.Tests
{
    // The stand-ins of the hosts, started once on loopback, at the ports that service.config and aras-data.xml name.
    public sealed class HostsFixture : IDisposable
    {
        public HostsFixture()
        {
            // xUnit makes this fixture once for JobsTests, so the servers and their fixed ports
            // are taken for the whole class.
            Tuple<ArasServer, SolrServer, FileProcessorServer> hosts = StubHosts.Program.Start();
            Aras = hosts.Item1;
            Solr = hosts.Item2;
            FileProcessor = hosts.Item3;
        }

        public ArasServer Aras { get; private set; }
        public SolrServer Solr { get; private set; }
        public FileProcessorServer FileProcessor { get; private set; }

        public void Dispose()
        {
            FileProcessor.Dispose();
            Aras.Dispose();
            Solr.Dispose();
        }
    }

    // A crawler of the tests: the stand-in crawler, with an iteration that lasts until it is stopped.
    public class WaitingCrawler : StubCrawler.Crawler, WorkflowInterface
    {
        public WaitingCrawler(WorkflowContext runningContext) : base(runningContext)
        {
        }

        public new bool Run()
        {
            // Waits until something sets bIsRunning to false, as WorkflowManager's shutdown is
            // expected to.
            while (bIsRunning)
            {
                Thread.Sleep(100);
            }

            return false;
        }
    }

    // One test a job: each task made, initialised and run as the service does it, against the stand-ins.
    public class JobsTests : IClassFixture<HostsFixture>
    {
        private const string PartsCrawlerId = "C1A2B3C4D5E6F7A8B9C0D1E2F3A4B5C6";
        private const string DocumentsCrawlerId = "D2B3C4D5E6F7A8B9C0D1E2F3A4B5C6D7";
        private const string AdminId = "30B991F927274FA3829655F50C99472E";
        private const string SolrUrlVariableId = "A7E1C3B5D7F9A1C3E5B7D9F1A3C5E7B9";
        private const string QueueCore = StubHosts.Program.SolrQueueCore;
        /// <summary>
        /// None of the servers that Program.Start makes uses this port, so requests here get no
        /// answer.
        /// </summary>
        private const string SilentUrl = "http://localhost:18099";

        private HostsFixture _hosts;

        public JobsTests(HostsFixture hosts)
        {
            _hosts = hosts;
        }

        // A name that the runtime list lacks gives the task no period, so it runs once.
        private static T initTask<T>(RuntimeContext context) where T : RuntimeAppTask
        {
            // T needs a public constructor taking one string; a missing one fails only at run
            // time.
            T task = (T)Activator.CreateInstance(typeof(T), "Test " + typeof(T).Name);
            task.Init(context);
            return task;
        }

        private static RuntimeContext newContext()
        {
            RuntimeContext context = new RuntimeContext();
            context.Init();
            return context;
        }

        private static SolrHelper queueCoreHelper()
        {
            return new SolrHelper((sMessage, sMethodName, sProcessName) => { }, string.Format("http://localhost:{0}/solr/{1}", StubHosts.Program.SolrPort, QueueCore));
        }

        /// <summary>
        /// Polls every 200 ms; the condition is checked at least once, and the assert fails the
        /// test once the deadline passes.
        /// </summary>
        private static void waitFor(Func<bool> condition, int iSeconds)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(iSeconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Waited " + iSeconds + " s in vain.");
                Thread.Sleep(200);
            }
        }

        private XmlNode arasProperty(string sId, string sName)
        {
            // Tests write InnerText on the node returned here to change the Aras server's item,
            // then restore it.
            return _hosts.Aras.GetItem(sId).SelectSingleNode(sName);
        }

        private string solrField(string sId, string sName)
        {
            Dictionary<string, string> dictDoc = _hosts.Solr.GetDocument(QueueCore, sId);
            // Null when the core has no such document or the document lacks the field.
            return dictDoc != null && dictDoc.ContainsKey(sName) ? dictDoc[sName] : null;
        }

        [Fact]
        public void ScenarioManager_LoadsTheAgentsCrawlers_AndListsTheOnesThatLeft()
        {
            RuntimeContext context = newContext();
            initTask<ScenarioManager>(context).Run();

            Assert.Equal(2, Scenario.Instance.scenarioElements.Count);
            ScenarioElement partsCrawler = Scenario.Instance.GetScenarioElementById(PartsCrawlerId);
            Assert.True(partsCrawler.HasCurrentAction("Run"));
            Assert.Equal(600, partsCrawler.iPeriod);
            Assert.Equal("StubCrawler", partsCrawler.sAssemblyName);
            Assert.Equal("queue_ids:QUEUE-PART-1,QUEUE-PART-2", partsCrawler.sParameters);

            // A different agent_id makes the documents crawler no longer this agent's, so the
            // second load, on the same context, is expected to list it for removal and keep the
            // parts crawler.
            XmlNode agent = arasProperty(DocumentsCrawlerId, "agent_id");
            agent.InnerText = "ANOTHER AGENT";
            try
            {
                initTask<ScenarioManager>(context).Run();
            }
            finally
            {
                agent.InnerText = Scenario.AgentId;
            }
            Assert.Equal(new[] { PartsCrawlerId }, Scenario.Instance.scenarioElements.Select(e => e.Id));
            Assert.Equal(new[] { DocumentsCrawlerId }, Scenario.Instance.scenarioElementsToRemove.Select(e => e.Id));
        }

        [Fact]
        public void StateReporter_WritesCrawlerStates_AndTheAgentsHeartbeat()
        {
            // Earlier tests may have added crawler states, so the log is emptied before this one
            // entry.
            StateLog.Instance.Flush();
            StateLog.Instance.Add(DocumentsCrawlerId, 10, 4);
            initTask<StateReporter>(newContext()).Run();

            Assert.Equal("4", arasProperty(DocumentsCrawlerId, "currently_processed").InnerText);
            Assert.Equal("10", arasProperty(DocumentsCrawlerId, "total_to_process").InnerText);
            Assert.Empty(StateLog.Instance.Flush());
            Assert.True(DateTime.Parse(arasProperty(Scenario.AgentId, "last_heartbeat").InnerText) > DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void LogReporter_PushesTheKeptMessages()
        {
            TextWriter stdout = Console.Out;
            StringWriter writer = new StringWriter();
            // The task writes from its own thread while the test reads, so Console.Out is a
            // synchronized wrapper around the StringWriter.
            TextWriter syncWriter = TextWriter.Synchronized(writer);
            Console.SetOut(syncWriter);
            try
            {
                LogReporter task = initTask<LogReporter>(newContext());
                ServiceLogger.Instance.WriteLogWarningMsg("kept-for-the-log-reporter");
                Thread thread = new Thread(task.Run);
                thread.Start();
                waitFor(() => { lock (syncWriter) { return writer.ToString().Contains("WARN kept-for-the-log-reporter"); } }, 10);
                task.bIsRunning = false;
                thread.Join();
            }
            finally
            {
                // Restored even on failure, so later tests write to the real console.
                Console.SetOut(stdout);
            }
        }

        [Fact]
        public void FileProcessorsManager_KeepsTheFreshAnsweringProcessors_AndDropsAStaleAndASilentOne()
        {
            // The file processor's timer pushes its first document at construction, so its url
            // soon appears in the core.
            waitFor(() => solrField(StubHosts.Program.FileProcessorId, "url") != null, 10);
            long lNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SolrHelper queueCore = queueCoreHelper();
            // FP-STALE points at the answering processor but is 600000 ms (10 min) old, so only
            // its age can drop it; FP-SILENT is fresh, so only its lack of answer can.
            foreach (string[] arrProcessor in new[] { new[] { "FP-STALE", solrField(StubHosts.Program.FileProcessorId, "url"), (lNow - 600000).ToString() },
                                                      new[] { "FP-SILENT", SilentUrl, lNow.ToString() } })
            {
                queueCore.UpdateSet(arrProcessor[0], new Dictionary<string, string> { { "queue_type", "FileProcessor" }, { "url", arrProcessor[1] },
                                                                                     { "max_instance_power", "2" }, { "last_updated", arrProcessor[2] } });
            }
            Assert.True(queueCore.SendSolrUpdate());

            initTask<FileProcessorsManager>(newContext()).Run();

            FileProcessor fileProcessor = Assert.Single(FileProcessorsStorage.Instance.FileProcessors);
            Assert.Equal(StubHosts.Program.FileProcessorId, fileProcessor.Id);
            // 4 is the max power that Program.Start gives the file processor, and its /status
            // reports that many free instances.
            Assert.Equal(4, fileProcessor.CurrentFPInstancePower);
            Assert.Equal(0, fileProcessor.CurrentAgentInstancePower);

            queueCore.UpdateSet("FP-WITHOUT-URL", new Dictionary<string, string> { { "queue_type", "FileProcessor" }, { "max_instance_power", "2" }, { "last_updated", lNow.ToString() } });
            Assert.True(queueCore.SendSolrUpdate());
            // The configured task name gives the task its period, so it keeps running on its
            // thread instead of running once.
            FileProcessorsManager task = new FileProcessorsManager("ArasES FileProcessors Manager");
            task.Init(newContext());
            // Drops logs left by earlier code, so only this run's messages are searched.
            RulesTests.PushedLogs();
            Thread thread = new Thread(task.Run);
            thread.Start();
            try
            {
                string sLogs = string.Empty;
                waitFor(() => (sLogs += RulesTests.PushedLogs()).Contains("ERROR CyveRel.FileProcessorsManager.Run"), 10);
                // The task logs the document without url as an error but keeps running: the thread
                // is still alive after a second.
                Assert.False(thread.Join(1000));
            }
            finally
            {
                // Interrupt wakes the thread if it sleeps or waits, with
                // ThreadInterruptedException, so Join can return.
                thread.Interrupt();
                thread.Join();
                // Removes the document without url, so later runs of the manager don't meet it.
                queueCore.RemoveQueueRecords(new[] { new IndexedQueueRecord("FP-WITHOUT-URL") });
                queueCore.SendSolrDelete();
            }
        }

        [Fact]
        public void WorkflowManager_GivesUserCodes_ResetsTheQueue_AndRunsTheCrawlerOfActionRun()
        {
            SolrHelper queueCore = queueCoreHelper();
            // The admin's code 3 is already in Solr, so the codes given to the other users start
            // above it.
            queueCore.UpdateSet(AdminId, new Dictionary<string, string> { { "queue_type", "User" }, { "user_code", "3" } });
            queueCore.UpdateQueueRecord(new IndexedQueueRecord("QUEUE-STUCK") { Status = IndexedQueueRecord.Statuses.InprocessUpdate });
            Assert.True(queueCore.SendSolrUpdate());
            UsersStorage.Instance.ClearUserCodes();
            RulesTests.DrainIndexLog();

            RuntimeContext context = newContext();
            Scenario.Instance.LoadScenario(context.arasHelper);
            // Drops any state left by earlier runs for the parts crawler.
            context.crawlersStates.Remove(PartsCrawlerId);
            WorkflowManager task = initTask<WorkflowManager>(context);
            new Thread(task.Run) { IsBackground = true }.Start();
            waitFor(() => arasProperty(PartsCrawlerId, "is_iteration_finished").InnerText == "1", 60);
            task.bIsRunning = false;

            Assert.Equal("0", arasProperty(PartsCrawlerId, "is_running").InnerText);
            Assert.NotNull(arasProperty(PartsCrawlerId, "finished_on"));
            Assert.Null(arasProperty(DocumentsCrawlerId, "started_on"));
            Assert.Equal("3", solrField(AdminId, "user_code"));
            // Codes 4 to 6 go to the three other users in some order; one-digit codes sort the
            // same as text and as numbers.
            Assert.Equal(new[] { "4", "5", "6" }, new[] { "World", "8D3B9A6C1F2E4B7A9C0D1E2F3A4B5C6D", "2F4E6A8C0B1D3F5A7C9E1B3D5F7A9C1E" }
                                                      .Select(sId => solrField(sId, "user_code")).OrderBy(sCode => sCode));
            // A record left InprocessUpdate is expected back at NotStarted after the workflow
            // manager starts.
            Assert.Equal("NotStarted", solrField("QUEUE-STUCK", "status"));
            // The parts crawler's queue_ids parameter names these two records, which Crawler.Run
            // handed to the index log.
            Assert.Equal(new[] { "QUEUE-PART-1", "QUEUE-PART-2" }, IndexLog.Instance.FlushIndexedQueueRecords().Select(r => r.Id).OrderBy(sId => sId));
        }

        [Fact]
        public void WorkflowManager_KeepsTheUserCodesThatSolrRefused_AndStopsEachRunningCrawler()
        {
            string[] arrCrawlerIds = { PartsCrawlerId, DocumentsCrawlerId };
            Dictionary<XmlNode, string> dictOldValues = new Dictionary<XmlNode, string>();
            Action<string, string, string> setArasProperty = (sId, sName, sValue) =>
            {
                XmlNode property = arasProperty(sId, sName);
                // Each property is set once, so the value kept here is its original one.
                dictOldValues[property] = property.InnerText;
                property.InnerText = sValue;
            };
            UsersStorage.Instance.ClearUserCodes();
            try
            {
                // Pointing the Solr variable at the silent port makes every push of user documents
                // fail.
                setArasProperty(SolrUrlVariableId, "value", SilentUrl + "/solr/nowhere");
                RuntimeContext context = newContext();
                foreach (string sId in arrCrawlerIds)
                {
                    setArasProperty(sId, "assembly_name", "CyveRel.Tests");
                    setArasProperty(sId, "runtime_name", "WaitingCrawler");
                    setArasProperty(sId, "current_action", "Run");
                    context.crawlersStates.Remove(sId);
                }
                Scenario.Instance.LoadScenario(context.arasHelper);
                WorkflowManager task = initTask<WorkflowManager>(context);
                new Thread(task.Run) { IsBackground = true }.Start();
                // is_running may be absent until a crawler first starts, so a null node counts as
                // not running.
                waitFor(() => arrCrawlerIds.All(sId => arasProperty(sId, "is_running")?.InnerText == "1"), 60);

                task.Shutdown();
                waitFor(() => arrCrawlerIds.All(sId => arasProperty(sId, "is_running").InnerText == "0"), 10);
                // With Solr unreachable, the new codes' documents were returned to the storage
                // rather than pushed, and 4 of them wait there.
                Assert.Equal(4, UsersStorage.Instance.FlushUsersDocuments().Count);
            }
            finally
            {
                foreach (KeyValuePair<XmlNode, string> oldValue in dictOldValues)
                {
                    oldValue.Key.InnerText = oldValue.Value;
                }
            }
        }

        [Fact]
        public void IndexReporter_SendsUpdatedAndRemovedRecords_AndKeepsThemWhenSolrRefuses()
        {
            RulesTests.DrainIndexLog();
            SolrHelper queueCore = queueCoreHelper();
            // QUEUE-DONE is put in the core first, so its removal can be seen.
            queueCore.UpdateQueueRecord(new IndexedQueueRecord("QUEUE-DONE"));
            Assert.True(queueCore.SendSolrUpdate());
            IndexLog.Instance.UpdateIndexedQueueRecord(new Document { sQueueId = "QUEUE-UPDATED" });
            IndexLog.Instance.RemoveIndexedQueueRecord(new Document { sQueueId = "QUEUE-DONE" });

            initTask<IndexReporter>(newContext()).Run();

            Assert.Equal("InprocessUpdate", solrField("QUEUE-UPDATED", "status"));
            Assert.NotNull(solrField("QUEUE-UPDATED", "started_on"));
            Assert.Null(_hosts.Solr.GetDocument(QueueCore, "QUEUE-DONE"));

            XmlNode solrUrl = arasProperty(SolrUrlVariableId, "value");
            string sSolrUrl = solrUrl.InnerText;
            // The context below is made after this change, so its reporter sends to the silent
            // port and fails.
            solrUrl.InnerText = SilentUrl + "/solr/nowhere";
            try
            {
                IndexLog.Instance.UpdateIndexedQueueRecord(new Document { sQueueId = "QUEUE-REFUSED" });
                initTask<IndexReporter>(newContext()).Run();
            }
            finally
            {
                solrUrl.InnerText = sSolrUrl;
            }
            // A record that Solr refused is kept in the index log for a later report.
            Assert.Equal("QUEUE-REFUSED", Assert.Single(IndexLog.Instance.FlushIndexedQueueRecords()).Id);
        }

        [Fact]
        public void WorkflowContext_Init_LoadsTheSearchConfigurationFromAras()
        {
            WorkflowContext context = new WorkflowContext();
            context.Init();
            SearchConfiguration configuration = context.searchConfiguration;

            // The lists come from the search configuration items that the Aras server holds.
            Assert.Equal(new[] { "Part", "Document" }, configuration.lstRootItemTypes);
            Assert.Equal(new[] { "Manufacturer", "CAD" }, configuration.lstNonRootItemTypes);
            Assert.Equal(new[] { "Manufacturer" }, configuration.lstNonVersionableItemTypes);
            ItemTypeConfiguration part = configuration.lstRootConfiguration.Single(c => c.IndexedTypeName == "Part");
            Assert.True(part.IsUnique);
            Assert.True(part.IndexedTypes.Single(c => c.IndexedTypeName == "Manufacturer").IsUnique);
            Assert.False(part.IndexedTypes.Single(c => c.IndexedTypeName == "CAD").IsUnique);
        }

        [Fact]
        public void ArasHelper_AnswersAFaultOrAServerThatIsDownWithNothing_AndLogsIt()
        {
            List<string> lstLogged = new List<string>();
            RuntimeContext.MethodDelegate logMessage = (sMessage, sMethodName, sProcessName) => lstLogged.Add(sMessage);
            string sArasUrl = string.Format("http://localhost:{0}/InnovatorServer", StubHosts.Program.ArasPort);

            // A wrong password makes the Aras server answer a fault; the helper logs it and gives
            // an empty result.
            Assert.Empty(new ArasHelper(logMessage, sArasUrl, "InnovatorSolutions", "admin", "wrong password").GetAgentScenarios(Scenario.AgentId));
            Assert.Contains("Aras Innovator fault: Authentication failed for admin", lstLogged);
            // With no server at the port, the helper logs that it doesn't answer and gives an
            // empty result.
            Assert.Empty(new ArasHelper(logMessage, SilentUrl, "InnovatorSolutions", "admin", "innovator").GetUsers(1, 10));
            Assert.Contains(lstLogged, sMessage => sMessage.Contains("doesn't answer"));
        }
    }
}
