/*
 * Start builds the three servers, which listen from construction; Main then blocks until Ctrl+C,
 * whose default ending of the process it cancels.
 */
using System;
using System.IO;
using System.Threading;

namespace StubHosts
{
    // Starts the stand-ins of the agent service's hosts on this machine. The ports are set here alone: service.config's
    // Aras_Innovator_URL names the Aras port, and aras-data.xml's Variable ES_SolrUrl the Solr port.
    public static class Program
    {
        public const int ArasPort = 18080;
        public const int SolrPort = 18983;
        public const int FileProcessorPort = 18091;
        public const string SolrQueueCore = "cyverel_QUEUE";
        public const string FileProcessorId = "FP-LOCALHOST";

        public static Tuple<ArasServer, SolrServer, FileProcessorServer> Start()
        {
            SolrServer solrServer = new SolrServer(SolrPort);
            ArasServer arasServer = new ArasServer(ArasPort, Path.Combine(AppContext.BaseDirectory, "aras-data.xml"));
            FileProcessorServer fileProcessorServer = new FileProcessorServer(FileProcessorPort, FileProcessorId, 4,
                string.Format("http://localhost:{0}/solr/{1}", SolrPort, SolrQueueCore));

            return Tuple.Create(arasServer, solrServer, fileProcessorServer);
        }

        public static void Main()
        {
            Start();
            Console.WriteLine("Aras Innovator stand-in on http://localhost:{0}/InnovatorServer, Solr stand-in on http://localhost:{1}/solr, " +
                              "file processor stand-in on http://localhost:{2}. Ctrl+C stops them.", ArasPort, SolrPort, FileProcessorPort);

            ManualResetEventSlim stopEvent = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopEvent.Set();
            };
            stopEvent.Wait();
        }
    }
}
