/*
 * Each call sends a GET to the processor's base URL plus /status. It carries the login, the
 * already hashed password, the database and the Solr URL as headers, then reads free_instances
 * from the root of the XML answer.
 */
using CyveRel;
using System.Globalization;
using System.Net.Http;
using System.Xml;

namespace ArasES_Helpers
{
    // Asks a file processor, with the agent's credentials, how many of its instances are free.
    public class FileProcessorHelper
    {
        private RuntimeContext.MethodDelegate _logMessage;
        private string _sSolrUrl;
        private string _sLogin;
        /// <summary>
        /// Stored as given; this constructor does not hash it, so callers pass the hex MD5.
        /// </summary>
        private string _sMD5Password;
        private string _sDatabase;

        public FileProcessorHelper(RuntimeContext.MethodDelegate logMessage, string sSolrUrl, string sLogin, string sMD5Password, string sDatabase)
        {
            _logMessage = logMessage;
            _sSolrUrl = sSolrUrl;
            _sLogin = sLogin;
            _sMD5Password = sMD5Password;
            _sDatabase = sDatabase;
        }

        // Its free instance count, -1 when it does not answer.
        public int GetFileProcessorStatus(string sUrl)
        {
            // Trailing slashes are trimmed so the path gets exactly one slash before status.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, sUrl.TrimEnd('/') + "/status");
            request.Headers.Add("AUTHUSER", _sLogin);
            request.Headers.Add("AUTHPASSWORD", _sMD5Password);
            request.Headers.Add("DATABASE", _sDatabase);
            request.Headers.Add("SOLRURL", _sSolrUrl);

            XmlDocument xmlAnswer = Helper.SendRequest(request, _logMessage, "FileProcessorHelper");
            int iFreeInstances;
            // A missing free_instances node gives null text, which TryParse rejects, so it also
            // yields -1. A negative number sent by the processor is returned unchanged.
            if (xmlAnswer == null || !int.TryParse(xmlAnswer.DocumentElement.SelectSingleNode("free_instances")?.InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out iFreeInstances))
            {
                return -1;
            }

            return iFreeInstances;
        }
    }
}
