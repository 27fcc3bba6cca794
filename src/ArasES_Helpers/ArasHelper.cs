/*
 * Reads the indexing configuration, an agent's crawlers, user ids and variables from Aras
 * Innovator, and writes crawler and agent state back as edit items. Each public query builds an
 * AML string. applyAML wraps it in <AML> and hands it to send, which adds the credential headers
 * and posts it through Helper.SendRequest. The result items are read with getProperty and
 * getIntProperty, so a failed or faulting request yields empty lists or empty strings rather than
 * an exception. The two static methods read Solr result docs instead, through
 * SolrHelper.GetFieldValue.
 */
using ArasES_Models;
using CyveRel;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ArasES_Helpers
{
    // Aras Innovator over AML: each request is a POST to InnovatorServer.aspx that carries the login, the MD5 of
    // the password and the database in its headers, and is answered by result items or a fault.
    public class ArasHelper
    {
        /// <summary>
        /// The date has no offset and no fraction: year-month-day, a literal T, then 24-hour time
        /// to the second.
        /// </summary>
        private const string _sDateFormat = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Receives Aras faults and unanswered requests, together with the calling method's name.
        /// </summary>
        private RuntimeContext.MethodDelegate _logMessage;
        private string _sServerUrl;
        private string _sDatabase;
        private string _sLogin;
        private string _sMD5Password;

        public ArasHelper(RuntimeContext.MethodDelegate logMessage, string sUrl, string sDatabase, string sLogin, string sPassword)
        {
            _logMessage = logMessage;
            // A base URL with or without trailing slashes gives the same endpoint, because TrimEnd
            // removes them before the path is appended.
            _sServerUrl = sUrl.TrimEnd('/') + "/Server/InnovatorServer.aspx";
            _sDatabase = sDatabase;
            _sLogin = sLogin;
            // Only the hash is kept, and send puts it in the AUTHPASSWORD header of every request.
            _sMD5Password = CalcMD5(sPassword);
        }

        public string GetVariableValue(string sName)
        {
            // The name is escaped so it cannot break the AML. A missing variable or a failed
            // request gives an empty string: FirstOrDefault yields null, and getProperty maps a
            // null item to empty.
            return getProperty(applyAML("<Item type=\"Variable\" action=\"get\" select=\"value\"><name>" + SecurityElement.Escape(sName) + "</name></Item>").FirstOrDefault(), "value");
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public string CalcMD5(string sValue)
        {
            // Lower-case hex of the MD5 of the UTF-8 bytes, 32 characters long. It uses no
            // instance state, hence the suppressed static warning.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(sValue))).ToLowerInvariant();
        }

        public void CloseConnection()
        {
            // Posts a LogOff action instead of ApplyAML, and the answer is discarded.
            send("LogOff", "<logoff/>");
        }

        public List<ItemTypeConfiguration> LoadConfigurations()
        {
            List<XmlElement> lstItems = applyAML("<Item type=\"ES_IndexedType\" action=\"get\"/>");
            List<ItemTypeConfiguration> lstConfigurations = new List<ItemTypeConfiguration>();
            Dictionary<string, ItemTypeConfiguration> dictConfigurations = new Dictionary<string, ItemTypeConfiguration>();

            // The first pass makes one configuration per item and indexes it by Aras id, so the
            // second pass can link items whatever their order in the answer.
            foreach (XmlElement item in lstItems)
            {
                ItemTypeConfiguration configuration = new ItemTypeConfiguration
                {
                    IndexedTypeName = getProperty(item, "indexed_type"),
                    IsRoot = getProperty(item, "is_root") == "1"
                };
                lstConfigurations.Add(configuration);
                // A repeated id keeps both configurations in the list, but only the last one in
                // the map.
                dictConfigurations[item.GetAttribute("id")] = configuration;
            }

            // The second pass adds each item whose root_id names a loaded item to that root's
            // IndexedTypes. For example, A with is_root 1 and B with root_id A give A.IndexedTypes
            // = [B]. An item whose root_id names no loaded item stays unlinked.
            foreach (XmlElement item in lstItems)
            {
                ItemTypeConfiguration rootConfiguration;
                if (dictConfigurations.TryGetValue(getProperty(item, "root_id"), out rootConfiguration))
                {
                    rootConfiguration.IndexedTypes.Add(dictConfigurations[item.GetAttribute("id")]);
                }
            }

            // The list holds every configuration, roots and non-roots alike.
            return lstConfigurations;
        }

        public List<string> GetNonVersionableItemTypes(List<string> lstItemTypes)
        {
            // Fetches every non-versionable ItemType name, then keeps only those found in
            // lstItemTypes, in the server's order.
            return applyAML("<Item type=\"ItemType\" action=\"get\" select=\"name\"><is_versionable>0</is_versionable></Item>")
                .Select(item => getProperty(item, "name"))
                .Where(sName => lstItemTypes.Contains(sName))
                .ToList();
        }

        public List<ScenarioElement> GetAgentScenarios(string sAgentId)
        {
            // The agent id is escaped. Missing numeric properties become 0 through getIntProperty,
            // and missing text properties become empty strings.
            return applyAML("<Item type=\"ES_Crawler\" action=\"get\"><agent_id>" + SecurityElement.Escape(sAgentId) + "</agent_id></Item>")
                .Select(item => new ScenarioElement
                {
                    Id = item.GetAttribute("id"),
                    sCurrentAction = getProperty(item, "current_action"),
                    sNextAction = getProperty(item, "next_action"),
                    bIsIterationFinished = getProperty(item, "is_iteration_finished") == "1",
                    iPeriod = getIntProperty(item, "period"),
                    iPaging = getIntProperty(item, "paging"),
                    iThreads = getIntProperty(item, "threads"),
                    sAssemblyName = getProperty(item, "assembly_name"),
                    sRuntimeName = getProperty(item, "runtime_name"),
                    sParameters = getProperty(item, "parameters")
                })
                .ToList();
        }

        public void UpdateCrawlerState(Dictionary<string, StateRecord> dictStateRecords)
        {
            // All edits go into one AML request. An empty dictionary sends nothing.
            StringBuilder sbItems = new StringBuilder();
            foreach (StateRecord stateRecord in dictStateRecords.Values)
            {
                // Properties are name/value pairs: flags as 1/0, counts in invariant digits, and
                // the time in the fixed format.
                sbItems.Append(editItem("ES_Crawler", stateRecord.Id,
                                        "has_errors", toAml(stateRecord.HasErrors),
                                        "currently_processed", stateRecord.iCurrentlyProcessed.ToString(CultureInfo.InvariantCulture),
                                        "total_to_process", stateRecord.iTotalToProcess.ToString(CultureInfo.InvariantCulture),
                                        "last_updated", toAml(stateRecord.dtLastUpdated)));
            }

            if (sbItems.Length > 0)
            {
                applyAML(sbItems.ToString());
            }
        }

        public void UpdateAgentState(string sAgentId)
        {
            // Uses local time, written without an offset.
            applyAML(editItem("ES_Agent", sAgentId, "last_heartbeat", toAml(DateTime.Now)));
        }

        public void ImmediatelyUpdateCrawlerState(string sCrawlerId, string sCurrentAction, string sNextAction, DateTime? startedOn = null, DateTime? finishedOn = null,
                                                  bool isIterationFinished = false, bool isRunning = false, bool runWasAborted = false)
        {
            // The three flags go out on every call, so a flag left at its default is written as 0.
            // Dates are added only when given, so a null keeps the stored date.
            List<string> lstProperties = new List<string> { "current_action", sCurrentAction, "next_action", sNextAction,
                                                            "is_iteration_finished", toAml(isIterationFinished),
                                                            "is_running", toAml(isRunning),
                                                            "run_was_aborted", toAml(runWasAborted) };
            if (startedOn.HasValue)
            {
                lstProperties.AddRange(new[] { "started_on", toAml(startedOn.Value) });
            }
            if (finishedOn.HasValue)
            {
                lstProperties.AddRange(new[] { "finished_on", toAml(finishedOn.Value) });
            }

            applyAML(editItem("ES_Crawler", sCrawlerId, lstProperties.ToArray()));
        }

        public List<string> GetUsers(int iPage, int iPageSize)
        {
            // Page and page size are passed as AML attributes, and only the id of each user is
            // returned.
            return applyAML(string.Format(CultureInfo.InvariantCulture, "<Item type=\"User\" action=\"get\" select=\"id\" page=\"{0}\" pagesize=\"{1}\"/>", iPage, iPageSize))
                .Select(item => item.GetAttribute("id"))
                .ToList();
        }

        public static List<FileProcessor> GetFileProcessorsFromItem(XmlElement result)
        {
            // Reads the <doc> children of a Solr select result. For the numeric fields, Convert
            // turns a missing (null) value into 0 and throws FormatException on non-numeric text.
            return result.SelectNodes("doc").Cast<XmlNode>()
                .Select(doc => new FileProcessor
                {
                    Id = SolrHelper.GetFieldValue(doc, "id"),
                    Url = SolrHelper.GetFieldValue(doc, "url"),
                    MaxInstancePower = Convert.ToInt32(SolrHelper.GetFieldValue(doc, "max_instance_power"), CultureInfo.InvariantCulture),
                    LastUpdated = Convert.ToInt64(SolrHelper.GetFieldValue(doc, "last_updated"), CultureInfo.InvariantCulture)
                })
                .ToList();
        }

        public static Dictionary<string, int> GetUsersFromItem(XmlElement result, string sCodeFieldName)
        {
            // Keys are doc ids. ToDictionary throws on a repeated id or a null id, and a missing
            // code field converts to 0.
            return result.SelectNodes("doc").Cast<XmlNode>()
                .ToDictionary(doc => SolrHelper.GetFieldValue(doc, "id"),
                              doc => Convert.ToInt32(SolrHelper.GetFieldValue(doc, sCodeFieldName), CultureInfo.InvariantCulture));
        }

        // The items of the answer; none when Aras answers with a fault or does not answer (both logged).
        private List<XmlElement> applyAML(string sItems, [CallerMemberName] string sMethodName = "")
        {
            // The caller's name is passed through, so faults and unanswered requests are logged
            // under the public method.
            XmlDocument xmlAnswer = send("ApplyAML", "<AML>" + sItems + "</AML>", sMethodName);
            // xmlAnswer is null when nothing answered. The faultstring is searched anywhere in the
            // answer.
            XmlNode fault = xmlAnswer?.SelectSingleNode("//faultstring");
            if (fault != null)
            {
                _logMessage("Aras Innovator fault: " + fault.InnerText, sMethodName, "ArasHelper");
                return new List<XmlElement>();
            }

            // Only Item elements directly under a Result element count.
            return xmlAnswer?.SelectNodes("//Result/Item").Cast<XmlElement>().ToList() ?? new List<XmlElement>();
        }

        private XmlDocument send(string sAction, string sBody, [CallerMemberName] string sMethodName = "")
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, _sServerUrl)
            {
                Content = new StringContent(sBody, Encoding.UTF8, "text/xml")
            };
            // No login call is made; every request carries the action, login, hash and database as
            // headers.
            request.Headers.Add("SOAPACTION", sAction);
            request.Headers.Add("AUTHUSER", _sLogin);
            request.Headers.Add("AUTHPASSWORD", _sMD5Password);
            request.Headers.Add("DATABASE", _sDatabase);

            // Null when the server fails or does not answer, and that case is already logged.
            return Helper.SendRequest(request, _logMessage, "ArasHelper", sMethodName);
        }

        // An edit of one item; the properties come as name, value pairs.
        private static string editItem(string sType, string sId, params string[] arrProperties)
        {
            // Only the id and the values are escaped. The type and property names go in as given.
            StringBuilder sbItem = new StringBuilder(string.Format("<Item type=\"{0}\" action=\"edit\" id=\"{1}\">", sType, SecurityElement.Escape(sId)));
            // A trailing name without a value is dropped, because the loop needs i + 1 inside the
            // array. For example, 5 entries give two properties.
            for (int i = 0; i + 1 < arrProperties.Length; i += 2)
            {
                sbItem.AppendFormat("<{0}>{1}</{0}>", arrProperties[i], SecurityElement.Escape(arrProperties[i + 1]));
            }

            return sbItem.Append("</Item>").ToString();
        }

        private static string getProperty(XmlNode item, string sName)
        {
            // A null item, a missing child or a child with no text gives an empty string.
            return item?.SelectSingleNode(sName)?.InnerText ?? string.Empty;
        }

        private static int getIntProperty(XmlNode item, string sName)
        {
            int iValue;
            // A failed parse leaves 0, so a missing value or "12a" both give 0.
            int.TryParse(getProperty(item, sName), NumberStyles.Integer, CultureInfo.InvariantCulture, out iValue);
            return iValue;
        }

        private static string toAml(bool bValue)
        {
            return bValue ? "1" : "0";
        }

        private static string toAml(DateTime dtValue)
        {
            // The DateTime is written as it stands, whatever its Kind, with no conversion.
            return dtValue.ToString(_sDateFormat, CultureInfo.InvariantCulture);
        }
    }
}
