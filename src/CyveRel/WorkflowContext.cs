/*
 * Runtime context for workflow tasks that adds Solr and file processor helpers, the search
 * configuration and a string key-value store. Init must run before the helpers are used. Finit
 * closes the Solr connection and empties the configuration and the store.
 */
using ArasES_Helpers;
using ArasES_TaskManager;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace CyveRel
{
    public class WorkflowContext : RuntimeContext, AppContext
    {
        private const string _sErrorPattern = "Workflow context error: {0}.";
        private const string _sInitializationFinishedMessage = "Workflow context has been loaded.";

        private SearchConfiguration _searchConfiguration = null;
        private Lazy<FileProcessorHelper> _fileProcessorHelper;
        private Lazy<SolrHelper> _solrHelper;
        private Dictionary<string, string> _workflowData;

        public WorkflowContext()
        {
            _searchConfiguration = new SearchConfiguration();
            _workflowData = new Dictionary<string, string>();
        }

        public SearchConfiguration searchConfiguration
        {
            get
            {
                return _searchConfiguration;
            }
        }

        public SolrHelper solrHelper
        {
            get
            {
                return _solrHelper.Value;
            }
        }

        public FileProcessorHelper fileProcessorHelper
        {
            get
            {
                return _fileProcessorHelper.Value;
            }
        }

        public Dictionary<string, string> workflowData
        {
            get
            {
                return _workflowData;
            }
        }

        public void Init()
        {
            base.Init();

            try
            {
                RuntimeContext.MethodDelegate logMessageHandler = WriteLogMsg;
                // Both helpers are created on first use, so the ES_SolrUrl variable and the
                // credentials are read at that point, not during Init.
                _solrHelper = new Lazy<SolrHelper>(() => { return new SolrHelper(logMessageHandler, arasHelper.GetVariableValue("ES_SolrUrl")); });
                // The password is passed as its CalcMD5 result, not as entered.
                _fileProcessorHelper = new Lazy<FileProcessorHelper>(() => { return new FileProcessorHelper(logMessageHandler , arasHelper.GetVariableValue("ES_SolrUrl"), UserLogin, arasHelper.CalcMD5(UserPassword), DB); });
                _searchConfiguration.Init(arasHelper);
                WriteLogMsg(_sInitializationFinishedMessage, AppConst.LogSeverity.DEBUG, "Init");
            }
            catch (Exception ex)
            {
                WriteLogMsg(string.Format(_sErrorPattern, ex.Message), AppConst.LogSeverity.ERROR, "Init");
                // Failures are logged and rethrown as AppException after base.Init has already
                // run.
                throw new AppException(string.Format(_sErrorPattern, ex.Message));
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public void AddWorkflowData(string sData)
        {
            // Parses pairs separated by ';', with key and value split on ':' and trimmed: " a : 1
            // ;b:2" gives a to 1 and b to 2. A pair with more colons keeps the first and last
            // parts, a pair with none uses the same text as key and value, and a repeated key
            // throws from Dictionary.Add.
            foreach (string sCouple in sData.Split(';').ToList())
            {
                List<string> lst = sCouple.Split(':').ToList();
                _workflowData.Add(lst.First().Trim(), lst.Last().Trim());
            }
        }

        public void AddWorkflowData(string sKey, string sData)
        {
            _workflowData.Add(sKey, sData);
        }

        public void Finit()
        {
            base.Finit();
            try
            {
                // Reading solrHelper creates the helper if it was never used, just to close it.
                solrHelper.CloseConnection();
                _searchConfiguration.Clear();
                _workflowData.Clear();
            }
            catch (Exception ex)
            {
                // Errors here are rethrown as AppException without being logged.
                throw new AppException(string.Format(_sErrorPattern, ex.Message));
            }
        }
    }
}
