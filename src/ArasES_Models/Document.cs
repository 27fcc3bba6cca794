/*
 * A Solr document: its id, an optional queue id, and its fields as an ordered list of name/value
 * pairs in which a name may repeat.
 */
using System.Collections.Generic;

namespace ArasES_Models
{
    public class Document
    {
        public Document()
        {
            lstProperties = new List<KeyValuePair<string, string>>();
        }

        public string sId { get; set; }
        public string sQueueId { get; set; }
        public List<KeyValuePair<string, string>> lstProperties { get; private set; }
    }
}
