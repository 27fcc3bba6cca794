/*
 * Reads queue records, file processors and users from one Solr core through Select, and writes
 * status changes and deletions of queue records. UpdateSet and RemoveQueueRecords only build XML
 * fragments into two lists under one lock. SendSolrUpdate or SendSolrDelete later empties a list
 * and posts it. Reads go straight out through Helper.SendRequest and return the <result> element,
 * which is empty when Solr does not answer. GetFieldValue is also used by ArasHelper and
 * UserGroupsStorage.
 */
using ArasES_Models;
using CyveRel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Xml;

namespace ArasES_Helpers
{
    // One Solr core over Solr's HTTP API: select (wt=xml), XML <add> (update="set" for atomic updates) and <delete>.
    // Updates and deletes are gathered, then sent with a commit by SendSolrUpdate and SendSolrDelete.
    public class SolrHelper
    {
        /// <summary>
        /// Solr's UTC form with a literal T and Z. Values are converted to UTC before formatting.
        /// </summary>
        private const string _sDateFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
        /// <summary>
        /// Appended to this core's URL to reach the queue core, so a core URL ending in items gives
        /// items_QUEUE.
        /// </summary>
        private const string _sQueueCoreSuffix = "_QUEUE";

        private RuntimeContext.MethodDelegate _logMessage;
        private string _sCoreUrl;
        private List<string> _lstUpdateDocs;
        private List<string> _lstDeleteIds;
        /// <summary>
        /// Guards both gathered lists, since several threads may gather and send at once.
        /// </summary>
        private object _oLocker = new object();

        public SolrHelper(RuntimeContext.MethodDelegate logMessage, string sCoreUrl)
        {
            _logMessage = logMessage;
            _sCoreUrl = sCoreUrl.TrimEnd('/');
            _lstUpdateDocs = new List<string>();
            _lstDeleteIds = new List<string>();
        }

        public bool bIsReady
        {
            get
            {
                XmlDocument xmlAnswer = Helper.SendRequest(new HttpRequestMessage(HttpMethod.Get, _sCoreUrl + "/admin/ping?wt=xml"), _logMessage, "SolrHelper");
                // Each read pings Solr anew. The result is true only if the ping answers and its
                // status field reads OK.
                return xmlAnswer != null && string.Equals(GetFieldValue(xmlAnswer.DocumentElement, "status"), "OK");
            }
        }

        public void CloseConnection()
        {
            lock (_oLocker)
            {
                // Discards what was gathered and not yet sent; nothing is posted.
                _lstUpdateDocs.Clear();
                _lstDeleteIds.Clear();
            }
        }

        // The file processors list themselves in the queue core, beside this core.
        public XmlElement GetFileProcessors()
        {
            // The helper is reused when it already points at the queue core, so the suffix is not
            // doubled. Otherwise a new helper with its own empty lists is created.
            SolrHelper queueHelper = _sCoreUrl.EndsWith(_sQueueCoreSuffix, StringComparison.Ordinal) ? this : new SolrHelper(_logMessage, _sCoreUrl + _sQueueCoreSuffix);
            // One page of at most 1000 documents with all fields. The name of the type field comes
            // from UsersStorage.
            return queueHelper.Select(UsersStorage.Instance.QueueTypeFieldName + ":FileProcessor", "*", 1000, 0);
        }

        public XmlElement GetUsers(string sQueueTypeFieldName, string sCodeFieldName, int iRows, int iStart)
        {
            // Only the id and the code field are fetched. The caller pages with iRows and iStart.
            return Select(sQueueTypeFieldName + ":User", "id," + sCodeFieldName, iRows, iStart);
        }

        public List<IndexedQueueRecord> GetInProgressQueueRecords(int iLimit)
        {
            List<IndexedQueueRecord> lstRecords = new List<IndexedQueueRecord>();
            // Only ids are fetched, at most iLimit of them, and each record is rebuilt with the
            // status it was searched by.
            foreach (XmlNode doc in Select("status:" + IndexedQueueRecord.Statuses.InprocessUpdate, "id", iLimit, 0).SelectNodes("doc"))
            {
                lstRecords.Add(new IndexedQueueRecord(GetFieldValue(doc, "id")) { Status = IndexedQueueRecord.Statuses.InprocessUpdate });
            }

            return lstRecords;
        }

        public void UpdateSet(string sId, IEnumerable<KeyValuePair<string, string>> fields)
        {
            // An atomic update: only the listed fields change on the stored doc. The id field
            // identifies the doc and carries no update attribute.
            StringBuilder sbDoc = new StringBuilder("<doc><field name=\"id\">" + SecurityElement.Escape(sId) + "</field>");
            foreach (KeyValuePair<string, string> field in fields)
            {
                // Both the field name and the value are escaped.
                sbDoc.AppendFormat("<field name=\"{0}\" update=\"set\">{1}</field>", SecurityElement.Escape(field.Key), SecurityElement.Escape(field.Value));
            }
            sbDoc.Append("</doc>");

            lock (_oLocker)
            {
                _lstUpdateDocs.Add(sbDoc.ToString());
            }
        }

        public void UpdateQueueRecord(IndexedQueueRecord queueRecord)
        {
            // Status is written by its enum name, so ToReindex becomes the text ToReindex, the
            // same form the status: query in GetInProgressQueueRecords searches for.
            List<KeyValuePair<string, string>> lstFields = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("status", queueRecord.Status.ToString()) };
            if (queueRecord.StartedOn.HasValue)
            {
                // A null StartedOn sends no started_on field, so the stored value stays.
                // ToUniversalTime treats a time of Unspecified kind as local.
                lstFields.Add(new KeyValuePair<string, string>("started_on", queueRecord.StartedOn.Value.ToUniversalTime().ToString(_sDateFormat, CultureInfo.InvariantCulture)));
            }

            UpdateSet(queueRecord.Id, lstFields);
        }

        public void UpdateQueueRecords(IEnumerable<IndexedQueueRecord> queueRecords)
        {
            foreach (IndexedQueueRecord queueRecord in queueRecords)
            {
                UpdateQueueRecord(queueRecord);
            }
        }

        public void RemoveQueueRecords(IEnumerable<IndexedQueueRecord> queueRecords)
        {
            lock (_oLocker)
            {
                foreach (IndexedQueueRecord queueRecord in queueRecords)
                {
                    // Deletion by id. Two records give <id>a</id><id>b</id>, which send later
                    // wraps in <delete>.
                    _lstDeleteIds.Add("<id>" + SecurityElement.Escape(queueRecord.Id) + "</id>");
                }
            }
        }

        public bool SendSolrUpdate()
        {
            return send(_lstUpdateDocs, "add");
        }

        public bool SendSolrDelete()
        {
            return send(_lstDeleteIds, "delete");
        }

        internal XmlElement Select(string sQuery, string sFields, int iRows, int iStart)
        {
            // The query and the field list are URL-escaped. Rows and start page the results, so
            // rows 2000 with start 4000 is the third page.
            string sUrl = string.Format(CultureInfo.InvariantCulture, "{0}/select?q={1}&fl={2}&rows={3}&start={4}&wt=xml",
                                        _sCoreUrl, Uri.EscapeDataString(sQuery), Uri.EscapeDataString(sFields), iRows, iStart);
            XmlDocument xmlAnswer = Helper.SendRequest(new HttpRequestMessage(HttpMethod.Get, sUrl), _logMessage, "SolrHelper");
            // When there is no answer or no result element, a new empty result element is
            // returned, so callers can call SelectNodes without a null check.
            return (XmlElement)xmlAnswer?.SelectSingleNode("/response/result") ?? new XmlDocument().CreateElement("result");
        }

        internal static string GetFieldValue(XmlNode doc, string sName)
        {
            // Matches any child whose name attribute equals sName, such as <str name="id">. Gives
            // null when there is no such child.
            return doc.SelectSingleNode("*[@name='" + sName + "']")?.InnerText;
        }

        // Sends what was gathered with a commit; true when there was nothing to send or Solr took it.
        private bool send(List<string> lstGathered, string sCommand)
        {
            string sBody;
            lock (_oLocker)
            {
                // With nothing gathered, no request is made and the call counts as a success.
                if (lstGathered.Count == 0)
                {
                    return true;
                }
                sBody = "<" + sCommand + ">" + string.Concat(lstGathered) + "</" + sCommand + ">";
                // The list is emptied before the post. If the post then fails, those fragments are
                // gone and the call returns false.
                lstGathered.Clear();
            }

            // commit=true makes the changes visible to searches once Solr answers.
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, _sCoreUrl + "/update?commit=true&wt=xml")
            {
                Content = new StringContent(sBody, Encoding.UTF8, "text/xml")
            };
            return Helper.SendRequest(request, _logMessage, "SolrHelper") != null;
        }
    }
}
