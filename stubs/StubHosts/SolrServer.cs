/*
 * Imitates a Solr server over HTTP, keeping each core as a map from document id to its fields,
 * shared by all requests under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace StubHosts
{
    // Stand-in for Solr, which no registry here serves: in-memory cores by path, /solr/{core}/...
    // select: q of field:value terms (all must match) or *:*, rows, start, fl; answered in Solr's XML.
    // update: XML <add> of <doc>s (a doc with update="set" fields is merged into the one held) and <delete> by <id>.
    // Changes are visible at once, so commit has nothing more to do. admin/ping answers OK.
    public class SolrServer : StubServer
    {
        private const string _sResponseHeader = "<lst name=\"responseHeader\"><int name=\"status\">0</int></lst>";

        private Dictionary<string, SortedDictionary<string, Dictionary<string, string>>> _dictCores;

        public SolrServer(int iPort) : base(iPort)
        {
            _dictCores = new Dictionary<string, SortedDictionary<string, Dictionary<string, string>>>();
        }

        // The fields of a document as held, null when there is none.
        public Dictionary<string, string> GetDocument(string sCore, string sId)
        {
            Dictionary<string, string> dictDoc;
            lock (_dictCores)
            {
                return getCore(sCore).TryGetValue(sId, out dictDoc) ? new Dictionary<string, string>(dictDoc) : null;
            }
        }

        protected override string Answer(HttpListenerRequest request, string sBody)
        {
            string[] arrPath = request.Url.AbsolutePath.Trim('/').Split('/');
            if (arrPath.Length < 3 || arrPath[0] != "solr")
            {
                throw new ArgumentException("Not a Solr core path: " + request.Url.AbsolutePath);
            }

            lock (_dictCores)
            {
                SortedDictionary<string, Dictionary<string, string>> dictCore = getCore(arrPath[1]);
                switch (string.Join("/", arrPath.Skip(2)))
                {
                    case "admin/ping":
                        return "<response>" + _sResponseHeader + "<str name=\"status\">OK</str></response>";
                    case "select":
                        return select(dictCore, request.QueryString["q"] ?? "*:*", request.QueryString["fl"] ?? "*",
                                      int.Parse(request.QueryString["rows"] ?? "10"), int.Parse(request.QueryString["start"] ?? "0"));
                    case "update":
                        update(dictCore, sBody);
                        return "<response>" + _sResponseHeader + "</response>";
                    default:
                        throw new ArgumentException("Unknown handler: " + request.Url.AbsolutePath);
                }
            }
        }

        private SortedDictionary<string, Dictionary<string, string>> getCore(string sCore)
        {
            SortedDictionary<string, Dictionary<string, string>> dictCore;
            if (!_dictCores.TryGetValue(sCore, out dictCore))
            {
                dictCore = new SortedDictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
                _dictCores[sCore] = dictCore;
            }

            return dictCore;
        }

        private static string select(SortedDictionary<string, Dictionary<string, string>> dictCore, string sQuery, string sFields, int iRows, int iStart)
        {
            // Space-separated terms must all match here, whereas Solr's standard query parser
            // joins them with OR by default; each value is also compared as an exact string rather
            // than analyzed.
            string[] arrTerms = sQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(t => t != "AND" && t != "*:*").ToArray();
            string[] arrFields = sFields.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            List<Dictionary<string, string>> lstFound = dictCore.Values.Where(doc => arrTerms.All(sTerm =>
            {
                int iColon = sTerm.IndexOf(':');
                string sValue;
                if (iColon < 1)
                {
                    throw new ArgumentException("Not a field:value term: " + sTerm);
                }
                return doc.TryGetValue(sTerm.Substring(0, iColon), out sValue) && sValue == sTerm.Substring(iColon + 1);
            })).ToList();

            StringBuilder sbAnswer = new StringBuilder("<response>" + _sResponseHeader);
            sbAnswer.AppendFormat("<result name=\"response\" numFound=\"{0}\" start=\"{1}\">", lstFound.Count, iStart);
            // Documents come in id order from the sorted core, not ranked by score as in Solr.
            foreach (Dictionary<string, string> doc in lstFound.Skip(iStart).Take(iRows))
            {
                sbAnswer.Append("<doc>");
                foreach (KeyValuePair<string, string> field in doc.Where(f => arrFields.Contains("*") || arrFields.Contains(f.Key)))
                {
                    // Every field is written as a str element, where Solr uses the element for the
                    // field's type, such as int or arr.
                    sbAnswer.AppendFormat("<str name=\"{0}\">{1}</str>", SecurityElement.Escape(field.Key), SecurityElement.Escape(field.Value));
                }
                sbAnswer.Append("</doc>");
            }

            return sbAnswer.Append("</result></response>").ToString();
        }

        private static void update(SortedDictionary<string, Dictionary<string, string>> dictCore, string sBody)
        {
            XmlDocument xmlUpdate = new XmlDocument();
            xmlUpdate.LoadXml(sBody);

            foreach (XmlElement doc in xmlUpdate.SelectNodes("/add/doc"))
            {
                string sId = doc.SelectSingleNode("field[@name='id']")?.InnerText;
                if (string.IsNullOrEmpty(sId))
                {
                    throw new ArgumentException("Document without id");
                }

                Dictionary<string, string> dictDoc;
                if (doc.SelectSingleNode("field[@update]") == null || !dictCore.TryGetValue(sId, out dictDoc))
                {
                    dictDoc = new Dictionary<string, string>();
                    dictCore[sId] = dictDoc;
                }
                foreach (XmlElement field in doc.SelectNodes("field"))
                {
                    dictDoc[field.GetAttribute("name")] = field.InnerText;
                }
            }

            foreach (XmlElement id in xmlUpdate.SelectNodes("/delete/id"))
            {
                dictCore.Remove(id.InnerText);
            }
        }
    }
}
