/*
 * Hands out integer codes for user ids and keeps the Solr documents that carry them.
 * TryCalcNewCode puts a code in _dictTempUsers and queues its document. FlushUsersDocuments reads
 * that queue in pages, and ReturnUsersDocuments puts documents back. PushTempUsers moves their
 * codes to _dictUsers. New codes count up from _iTopCode, which only CalculateTopCodeValue sets
 * from both maps, so it has to run after any AddUser that may raise the top, or new codes can
 * repeat held ones.
 */
using ArasES_Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ArasES_Helpers
{
    // User id to the integer code that the user documents of the Solr queue core hold.
    public sealed class UsersStorage
    {
        private const int Paging = 1000;
        private const string UserQueueType = "User";
        /// <summary>
        /// Lazy's default mode is thread-safe, so every thread gets the one instance.
        /// </summary>
        private static readonly Lazy<UsersStorage> lazy = new Lazy<UsersStorage>(() => new UsersStorage());

        private ConcurrentDictionary<string, int> _dictUsers;
        private ConcurrentDictionary<string, int> _dictTempUsers;
        private ConcurrentQueue<Document> _queueUsersDocuments;
        private int _iTopCode;
        /// <summary>
        /// Guards _iTopCode, so computing the top and giving out the next code can't interleave.
        /// </summary>
        private object _oLocker = new object();

        public static UsersStorage Instance
        {
            get { return lazy.Value; }
        }

        private UsersStorage()
        {
            _dictUsers = new ConcurrentDictionary<string, int>();
            _dictTempUsers = new ConcurrentDictionary<string, int>();
            _queueUsersDocuments = new ConcurrentQueue<Document>();
        }

        public string QueueTypeFieldName
        {
            get { return "queue_type"; }
        }

        public string CodeFieldName
        {
            get { return "user_code"; }
        }

        // A new calculation against the queue core: what an earlier one left unpushed is dropped.
        public void Init(SolrHelper solrHelper)
        {
            // Held users stay; temporary users go with their documents, so their codes can be
            // given again once the top is recalculated.
            _dictTempUsers.Clear();
            _queueUsersDocuments.Clear();
        }

        public int GetCode(string sUserId)
        {
            int iCode;
            // A held code wins over a temporary one for the same id; -1 means neither map has the
            // id.
            if (_dictUsers.TryGetValue(sUserId, out iCode) || _dictTempUsers.TryGetValue(sUserId, out iCode))
            {
                return iCode;
            }

            return -1;
        }

        public bool AddUser(string sUserId, int iCode)
        {
            // False when the id is held already, whose first code then stays; the temporary map
            // isn't checked.
            return _dictUsers.TryAdd(sUserId, iCode);
        }

        public void ClearUserCodes()
        {
            _dictUsers.Clear();
            _dictTempUsers.Clear();
            _queueUsersDocuments.Clear();
        }

        public int CalculateTopCodeValue()
        {
            lock (_oLocker)
            {
                // With both maps empty the top is 0, so the first new code is 1; with U1 held at 5
                // the top is 5.
                _iTopCode = _dictUsers.Values.Concat(_dictTempUsers.Values).DefaultIfEmpty(0).Max();
                return _iTopCode;
            }
        }

        // Gives the user the next code above the top, held as a temporary user until its document is pushed.
        public bool TryCalcNewCode(string sUserId)
        {
            lock (_oLocker)
            {
                // The user gets _iTopCode + 1 before the top is raised, so the document carries
                // that same number: top 5 gives code 6 and leaves the top at 6.
                if (GetCode(sUserId) != -1 || !_dictTempUsers.TryAdd(sUserId, _iTopCode + 1))
                {
                    return false;
                }
                _iTopCode++;

                Document document = new Document { sId = sUserId };
                document.lstProperties.Add(new KeyValuePair<string, string>(QueueTypeFieldName, UserQueueType));
                document.lstProperties.Add(new KeyValuePair<string, string>(CodeFieldName, _iTopCode.ToString(CultureInfo.InvariantCulture)));
                _queueUsersDocuments.Enqueue(document);

                return true;
            }
        }

        public List<Document> FlushUsersDocuments()
        {
            List<Document> lstDocuments = new List<Document>();
            Document document;
            // The count is checked before TryDequeue, so a 1001st document stays queued rather
            // than being taken and dropped; 1500 queued give 1000, then 500.
            while (lstDocuments.Count < Paging && _queueUsersDocuments.TryDequeue(out document))
            {
                lstDocuments.Add(document);
            }

            return lstDocuments;
        }

        // Solr refused these documents: they wait in the storage for the next push.
        public void ReturnUsersDocuments(IEnumerable<Document> documents)
        {
            foreach (Document document in documents)
            {
                _queueUsersDocuments.Enqueue(document);
            }
        }

        // Solr took these documents: their temporary users become held users.
        public void PushTempUsers(IEnumerable<Document> documents)
        {
            foreach (Document document in documents)
            {
                int iCode;
                if (_dictTempUsers.TryRemove(document.sId, out iCode))
                {
                    // Ids no longer temporary, for instance after Init, are skipped; the indexer
                    // overwrites any held code of the same id.
                    _dictUsers[document.sId] = iCode;
                }
            }
        }
    }
}
