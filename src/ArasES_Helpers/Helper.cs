/*
 * Shared HTTP and argument-check code for the helpers. Every request of ArasHelper, SolrHelper and
 * FileProcessorHelper passes through SendRequest on one static HttpClient, so they share its
 * connection pool and its 30-second timeout.
 */
using CyveRel;
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Xml;

namespace ArasES_Helpers
{
    public static class Helper
    {
        /// <summary>
        /// One client is reused for all requests rather than creating one per call.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static void ThrowIfNull(object oValue, string sName)
        {
            if (oValue == null)
            {
                throw new ArgumentNullException(sName);
            }
        }

        // Sends a request to a host and reads its XML answer; a host that fails or is down is logged and answered with null.
        internal static XmlDocument SendRequest(HttpRequestMessage request, RuntimeContext.MethodDelegate logMessage, string sProcessName, [CallerMemberName] string sMethodName = "")
        {
            try
            {
                // Send is synchronous and blocks the calling thread until the answer arrives or
                // the timeout expires.
                using (HttpResponseMessage response = _httpClient.Send(request))
                {
                    // A non-success status throws and ends in the catch, as does a body that is
                    // not XML.
                    response.EnsureSuccessStatusCode();
                    XmlDocument xmlAnswer = new XmlDocument();
                    xmlAnswer.Load(response.Content.ReadAsStream());
                    return xmlAnswer;
                }
            }
            catch (Exception ex)
            {
                // Any exception, a timeout included, is logged with the request URI and turned
                // into null, so callers test for null instead of catching.
                logMessage(string.Format("{0} doesn't answer: {1}", request.RequestUri, ex.Message), sMethodName, sProcessName);
                return null;
            }
        }
    }
}
