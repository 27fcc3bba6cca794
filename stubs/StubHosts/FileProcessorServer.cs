using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace StubHosts
{
    // Stand-in for a file processor, a service the agent spreads work over: GET /status answers its free instance count,
    // and, as a live file processor does, it keeps its own document (queue type, url, max power, last updated now)
    // fresh in the Solr queue core, every 30 seconds.
    public class FileProcessorServer : StubServer
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        private string _sId;
        private string _sUrl;
        private int _iMaxInstancePower;
        private string _sQueueCoreUrl;
        private Timer _timer;

        public FileProcessorServer(int iPort, string sId, int iMaxInstancePower, string sQueueCoreUrl) : base(iPort)
        {
            _sId = sId;
            _sUrl = string.Format("http://localhost:{0}", iPort);
            _iMaxInstancePower = iMaxInstancePower;
            _sQueueCoreUrl = sQueueCoreUrl;
            _timer = new Timer(_ => pushDocument(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
        }

        protected override string Answer(HttpListenerRequest request, string sBody)
        {
            if (request.Url.AbsolutePath != "/status")
            {
                throw new ArgumentException("Unknown path: " + request.Url.AbsolutePath);
            }

            // Nothing runs on it here: all its instances are free.
            return "<status><free_instances>" + _iMaxInstancePower + "</free_instances></status>";
        }

        private void pushDocument()
        {
            string sDoc = string.Format(CultureInfo.InvariantCulture,
                "<add><doc><field name=\"id\">{0}</field><field name=\"queue_type\">FileProcessor</field><field name=\"url\">{1}</field>" +
                "<field name=\"max_instance_power\">{2}</field><field name=\"last_updated\">{3}</field></doc></add>",
                _sId, _sUrl, _iMaxInstancePower, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            try
            {
                _httpClient.PostAsync(_sQueueCoreUrl + "/update?commit=true", new StringContent(sDoc, Encoding.UTF8, "text/xml")).Wait();
            }
            catch (Exception ex)
            {
                Console.WriteLine("File processor {0}: the Solr queue core doesn't answer: {1}", _sId, ex.Message);
            }
        }
    }
}
