/*
 * Tests the rules of singletons and the runtime context without calling any server, and holds two
 * helpers that JobsTests uses too. PushedLogs returns what ServiceLogger.PushLogs writes to the
 * console, and DrainIndexLog empties the index log. The assembly attribute runs all test classes
 * one after another. Both files share singletons, Console.Out, service.config and the servers'
 * ports, so parallel runs would mix their states.
 */
using ArasES_Helpers;
using ArasES_Models;
using ArasES_TaskManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyveRel.Tests
{
    // The rules that the jobs rest on and that need no host.
    public class RulesTests
    {
        internal static string PushedLogs()
        {
            // Console.Out points at the StringWriter only during the push and is restored even if
            // PushLogs throws.
            TextWriter stdout = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                ServiceLogger.Instance.PushLogs();
            }
            finally
            {
                Console.SetOut(stdout);
            }

            return writer.ToString();
        }

        internal static void DrainIndexLog()
        {
            // Each flush gives at most one page of records, so each action is flushed until a page
            // comes back empty.
            foreach (IndexLog.QueueRecordAction action in Enum.GetValues<IndexLog.QueueRecordAction>())
            {
                while (IndexLog.Instance.FlushIndexedQueueRecords(action).Count > 0)
                {
                }
            }
        }

        [Fact]
        public void RuntimeContext_LogsFromItsSeverityUp_AndReadsTaskParameters()
        {
            RuntimeContext context = new RuntimeContext();
            context.Init();
            Assert.Equal(AppConst.LogSeverity.DEBUG, context.eLogMode);
            Assert.Equal(30, context.GetParameter<int>("ArasES Scenario Manager", "Period"));
            // A task listed without Period and a task not listed at all both give 0.
            Assert.Equal(0, context.GetParameter<int>("ArasES Workflow Manager", "Period"));
            Assert.Equal(0, context.GetParameter<int>("No such task", "Period"));

            // Clears messages kept by earlier code, so only the ones below are searched.
            PushedLogs();
            context._eLogMode = AppConst.LogSeverity.WARN;
            context.WriteLogMsg("below-the-mode", AppConst.LogSeverity.INFO);
            context.WriteLogMsg("an-error", AppConst.LogSeverity.ERROR);
            // With no severity given, the message is logged as WARN.
            context.WriteLogMsg("a-default-warning");
            context._eLogMode = AppConst.LogSeverity.DEPRECATED;
            context.WriteLogMsg("logging-off", AppConst.LogSeverity.ERROR);

            string sLogs = PushedLogs();
            Assert.DoesNotContain("below-the-mode", sLogs);
            Assert.Contains("ERROR an-error", sLogs);
            Assert.Contains("WARN a-default-warning", sLogs);
            Assert.DoesNotContain("logging-off", sLogs);

            string sConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service.config");
            string sConfig = File.ReadAllText(sConfigPath);
            // The element's text is escaped with XML entities, so Init has to give back the
            // decoded text. This only works while the config's password is exactly innovator;
            // otherwise Replace changes nothing and the assert fails.
            File.WriteAllText(sConfigPath, sConfig.Replace(">innovator<", ">inno&amp;vator&lt;<"));
            try
            {
                context.Init();
                Assert.Equal("inno&vator<", context.GetConfigNodeValue("Aras_Innovator_Password"));
            }
            finally
            {
                // Restored even on failure, so later tests read the original config.
                File.WriteAllText(sConfigPath, sConfig);
            }
        }

        [Fact]
        public void IndexLog_FlushesPagesOf100_AndDoesNotRemoveARecordSetForReindex()
        {
            DrainIndexLog();
            for (int i = 0; i < 150; i++)
            {
                IndexLog.Instance.UpdateIndexedQueueRecord(new Document { sQueueId = "Q" + i });
            }
            // 150 updates give a page of 100, then 50, then none, and each flushed record is set
            // to InprocessUpdate.
            List<IndexedQueueRecord> lstFirstPage = IndexLog.Instance.FlushIndexedQueueRecords(IndexLog.QueueRecordAction.Update);
            Assert.Equal(100, lstFirstPage.Count);
            Assert.All(lstFirstPage, r => Assert.Equal(IndexedQueueRecord.Statuses.InprocessUpdate, r.Status));
            Assert.Equal(50, IndexLog.Instance.FlushIndexedQueueRecords(IndexLog.QueueRecordAction.Update).Count);
            Assert.Empty(IndexLog.Instance.FlushIndexedQueueRecords(IndexLog.QueueRecordAction.Update));

            IndexLog.Instance.AddReindexIndexedQueueRecord(new Document { sQueueId = "Q-REINDEX" });
            // A record set for reindex isn't removed: the Remove page holds only Q-GONE, while
            // Q-REINDEX stays in the Reindex page as ToReindex.
            IndexLog.Instance.RemoveIndexedQueueRecords(new[] { new Document { sQueueId = "Q-REINDEX" }, new Document { sQueueId = "Q-GONE" } });
            Assert.Equal(new[] { "Q-GONE" }, IndexLog.Instance.FlushIndexedQueueRecords(IndexLog.QueueRecordAction.Remove).Select(r => r.Id));
            Assert.Equal(IndexedQueueRecord.Statuses.ToReindex, Assert.Single(IndexLog.Instance.FlushIndexedQueueRecords(IndexLog.QueueRecordAction.Reindex)).Status);
        }

        [Fact]
        public void FileProcessorsBalancer_PicksTheLowestRate_AndRaisesItsLoad()
        {
            FileProcessorsStorage.Instance.Reload(new List<FileProcessor>
            {
                new FileProcessor { Id = "SMALL", MaxInstancePower = 2, CurrentAgentInstancePower = 0 },
                new FileProcessor { Id = "LARGE", MaxInstancePower = 8, CurrentAgentInstancePower = 1 }
            });

            // Rates start at 0/2 = 0 for SMALL and 1/8 = 0.125 for LARGE, so SMALL is picked; its
            // load rises to 1, its rate to 1/2 = 0.5, and LARGE is picked next.
            Assert.Equal("SMALL", FileProcessorsBalancer.Instance.GetFileProcessor("VAULT").Id);
            Assert.Equal(1, FileProcessorsStorage.Instance.FileProcessors.Single(f => f.Id == "SMALL").CurrentAgentInstancePower);
            Assert.Equal("LARGE", FileProcessorsBalancer.Instance.GetFileProcessor("VAULT").Id);
        }

        [Fact]
        public void CrawlersStates_KeepTheStartTime_AndTellWhenAPeriodHasPassed()
        {
            CrawlersStates states = CrawlersStates.Instance;
            DateTime startTime = DateTime.UtcNow.AddSeconds(-100);
            states.Set("CRAWLER", "Run", startTime);
            // A null start time leaves the earlier start time in place.
            states.Set("CRAWLER", "Wait", null);

            Assert.Equal("Wait", states.Get("CRAWLER"));
            Assert.Equal(startTime, states.GetStartTime("CRAWLER"));
            // The start was 100 s ago: a period of 60 s has passed, one of 600 s hasn't.
            Assert.True(states.IsTimeToStart("CRAWLER", 60));
            Assert.False(states.IsTimeToStart("CRAWLER", 600));

            states.Remove("CRAWLER");
            Assert.Null(states.Get("CRAWLER"));
            Assert.Null(states.GetStartTime("CRAWLER"));
        }

        [Fact]
        public void UsersStorage_GivesCodesAboveTheTop_TemporaryUntilPushed()
        {
            UsersStorage users = UsersStorage.Instance;
            users.ClearUserCodes();
            Assert.True(users.AddUser("U1", 5));
            // A second code for a held id is refused and the first one, 5, stays.
            Assert.False(users.AddUser("U1", 6));
            Assert.Equal(5, users.CalculateTopCodeValue());

            // The top is 5, so U2 gets 6 and U3 gets 7; asking again for U2 fails, as it already
            // has a code.
            Assert.True(users.TryCalcNewCode("U2"));
            Assert.False(users.TryCalcNewCode("U2"));
            Assert.True(users.TryCalcNewCode("U3"));
            Assert.Equal(7, users.GetCode("U3"));
            List<Document> lstDocuments = users.FlushUsersDocuments();
            Assert.Equal(new[] { "U2", "U3" }, lstDocuments.Select(d => d.sId));
            Assert.Contains(new KeyValuePair<string, string>(users.CodeFieldName, "6"), lstDocuments[0].lstProperties);
            Assert.Empty(users.FlushUsersDocuments());

            // Only U2's document counts as pushed, so U2 becomes held. Init then drops U3, whose
            // code was temporary, even though its document was already flushed.
            users.PushTempUsers(lstDocuments.Take(1));
            users.Init(null);
            Assert.Equal(6, users.GetCode("U2"));
            Assert.Equal(-1, users.GetCode("U3"));

            users.ClearUserCodes();
            Assert.Equal(-1, users.GetCode("U1"));
        }

        [Fact]
        public void WorkflowContext_AddWorkflowData_SplitsKeyValuePairs()
        {
            WorkflowContext context = new WorkflowContext();
            // Pairs are split at semicolons and at colons, and spaces around keys and values are
            // trimmed; with the id set separately, there are 3 entries.
            context.AddWorkflowData("queue_ids: Q1,Q2 ;vault:V1");
            context.AddWorkflowData("id", "C1");

            Assert.Equal("Q1,Q2", context.workflowData["queue_ids"]);
            Assert.Equal("V1", context.workflowData["vault"]);
            Assert.Equal(3, context.workflowData.Count);
        }
    }
}
