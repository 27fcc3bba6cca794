/*
 * Loads the user-group documents of the queue core into one process-wide map keyed by id, keeping
 * every field of each doc as a name/text pair. Init empties the map, then pages through Select
 * 2000 docs at a time until a page comes back short.
 */
using ArasES_Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml;

namespace ArasES_Helpers
{
    // The user-group documents of the Solr queue core, by id.
    public sealed class UserGroupsStorage
    {
        private const int Paging = 2000;
        private static readonly Lazy<UserGroupsStorage> lazy = new Lazy<UserGroupsStorage>(() => new UserGroupsStorage());

        private ConcurrentDictionary<string, Document> _dictUserGroups;

        public static UserGroupsStorage Instance
        {
            get { return lazy.Value; }
        }

        private UserGroupsStorage()
        {
            _dictUserGroups = new ConcurrentDictionary<string, Document>();
        }

        public void Init(SolrHelper solrHelper)
        {
            // Cleared first, so groups removed from Solr disappear. Readers during loading see a
            // partial map.
            _dictUserGroups.Clear();

            int iStart = 0;
            XmlNodeList lstDocs;
            do
            {
                lstDocs = solrHelper.Select(UsersStorage.Instance.QueueTypeFieldName + ":UserGroup", "*", Paging, iStart).SelectNodes("doc");
                foreach (XmlNode doc in lstDocs)
                {
                    Document document = new Document { sId = SolrHelper.GetFieldValue(doc, "id") };
                    // Every child element becomes a property, the id field included.
                    foreach (XmlElement field in doc.ChildNodes)
                    {
                        document.lstProperties.Add(new KeyValuePair<string, string>(field.GetAttribute("name"), field.InnerText));
                    }
                    // A repeated id keeps the doc read last.
                    _dictUserGroups[document.sId] = document;
                }
                // Paging stops at the first page with fewer than 2000 docs. For example, 4500
                // groups take pages at 0, 2000 and 4000, while exactly 4000 groups need one extra,
                // empty page. A failed request gives an empty page and ends the loop with what was
                // read so far.
                iStart += Paging;
            } while (lstDocs.Count == Paging);
        }
    }
}
