/*
 * Holds the service's runtime settings and its logging. Init reads service.config from the
 * application base directory, takes the log level from the Log_Severity node, builds a fixed list
 * of task descriptors, and prepares Aras and Solr helpers that are created lazily. Each task
 * descriptor is a dictionary keyed by the TASK_ constants, and its parameters entry is a list of
 * name/value dictionaries; GetTask, GetParameters and GetParameter walk that structure by task
 * name. WriteLogMsg filters messages by the configured level and forwards them to the
 * ServiceLogger singleton. Init must run before the helpers, logging or parameter lookups are
 * used, and Finit closes the Aras connection and empties the task list.
 */
using ArasES_Helpers;
using ArasES_TaskManager;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using static ArasES_TaskManager.AppConst;


namespace CyveRel
{
    public class RuntimeContext :  AppContext
    {
        /// <summary>
        /// The constructor sets _runtimeMode to the async value, and nothing in this class changes
        /// it afterwards.
        /// </summary>
        public const string RUNTIME_MODE_SYNC = "sync";
        public const string RUNTIME_MODE_ASYNC = "async";

        /// <summary>
        /// Keys of each task descriptor dictionary; createConfTask builds descriptors with these
        /// keys and isRuntimeValid checks them.
        /// </summary>
        public const string TASK_NAME = "name"; 
        public const string TASK_ASSEMBLY = "assembly"; 
        public const string TASK_RUNTIME = "runtime"; 
        public const string TASK_PARAMETERS = "parameters";

        [SuppressMessage("Microsoft.Naming", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix")]
        public delegate void MethodDelegate(string sMessage, [CallerMemberName] string sMethodName = "", string sProcessName = "");

        private string _sConfigFilePath;
        protected EventLog _eventLog;
        private List<Dictionary<string, object>> _runtimeList;
        private string _runtimeMode;
        private XmlNode _configurationXML;
        /// <summary>
        /// Prefix format used in DEBUG and VERBOSE modes, filled with process, method and message,
        /// for example CyveRel.ScenarioManager.Run: Enter.
        /// </summary>
        private static string _sBaseMessagePattern = "{0}.{1}: {2}";
        /// <summary>
        /// Stays null until Init runs, so the helper properties throw before then. After Init, each
        /// helper is created on its first access, not inside Init.
        /// </summary>
        private Lazy<ArasHelper> _arasHelper;
        private Lazy<SolrHelper> _solrQueueHelper;
		
        /// <summary>
        /// Starts as DEPRECATED, which WriteLogMsg treats as logging switched off, until Init reads
        /// the configured level.
        /// </summary>
        public AppConst.LogSeverity _eLogMode = LogSeverity.DEPRECATED;

        [SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "Login")]
        protected string UserLogin
        {
            // Config values come through GetConfigNodeValue, so a missing node yields an empty
            // string rather than null.
            get { return GetConfigNodeValue("Aras_Innovator_Login");}
        }

        protected string UserPassword
        {
            get { return GetConfigNodeValue("Aras_Innovator_Password"); }
        }

        protected string DB
        {
            get { return GetConfigNodeValue("Aras_Innovator_DB"); }
        }
		
        public AppConst.LogSeverity eLogMode
        {
            get { return this._eLogMode; }
        }

        public ArasHelper arasHelper
        {
            get { return _arasHelper.Value; }
        }

        public SolrHelper solrQueueHelper
        {
            get { return _solrQueueHelper.Value; }
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public CrawlersStates crawlersStates
        {
            get { return CrawlersStates.Instance; }
        }

        public string runtimeMode
        {
            get { return _runtimeMode; }
        }
        
        public List<Dictionary<string, object>> runtimeList
        {
            get { return _runtimeList; }
        }

        public RuntimeContext()
        {
            // The config file is expected next to the executable; LoadConfigFile tolerates its
            // absence.
            this._sConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service.config");
            this._runtimeMode = RUNTIME_MODE_ASYNC;
            this._runtimeList = new List<Dictionary<string, object>>();
        }

        public void Init()
        {
            try
            {
                // Order matters here: the log level and the helper settings are read from the XML
                // that LoadConfigFile stores.
                LoadConfigFile();
                _eLogMode = GetLogSeverity();
                _runtimeList = GetConfRuntimeList();

                // Bound to the three-argument overload, which logs at WARN severity.
                MethodDelegate logMessageHandler = WriteLogMsg;

                _arasHelper = new Lazy<ArasHelper>(() => new ArasHelper(logMessageHandler,
                                                                        GetConfigNodeValue("Aras_Innovator_URL"),
                                                                        DB,
                                                                        UserLogin,
                                                                        UserPassword));

                // Building the Solr helper forces the Aras helper to be created first. Its URL is
                // the ES_SolrUrl variable read through arasHelper, with _QUEUE appended.
                _solrQueueHelper = new Lazy<SolrHelper>(() => new SolrHelper(logMessageHandler,
                                                                             arasHelper.GetVariableValue("ES_SolrUrl") + "_QUEUE"));
            }
            catch (Exception e)
            {
                // Any failure, including malformed XML, surfaces as an AppException that carries
                // only the original message, without the inner exception.
                throw new AppException("Context initialization error: " + e.Message);
            }
        }

        public string GetConfigNodeValue(string sXPath)
        {
            string retVal = String.Empty;
            // Before LoadConfigFile has run, or when the file has no configuration root,
            // _configurationXML is null and every lookup returns String.Empty.
            XmlNode rNode = _configurationXML?.SelectSingleNode(sXPath);

            if (rNode != null)
            {
                retVal = rNode.InnerText;
            }

            return retVal;
        }

		public void Finit()
        {
            // Skipped when Init never ran. Otherwise, reading arasHelper creates the helper if
            // nothing has used it yet, and then closes its connection.
            if (_arasHelper != null)
            {
                arasHelper.CloseConnection();
            }
			
            _runtimeList.Clear();			
        }
		
		public void WriteLogMsg(string sMessage, AppConst.LogSeverity severity, [CallerMemberName] string sMethodName = "", string sProcessName = "")
        {
            // DEPRECATED disables all output, whatever the severity.
            if (eLogMode.Equals(LogSeverity.DEPRECATED)) return;
            if (String.IsNullOrEmpty(sProcessName))
            {
                // Frame 1 is the immediate caller. For a method declared on a nested type, the
                // enclosing type names the process; for a top-level type the outer lookup is null,
                // so the type itself is used.
                sProcessName = new StackFrame(1).GetMethod().ReflectedType.ReflectedType?.ToString();
                if (String.IsNullOrEmpty(sProcessName))
                {
                    sProcessName = new StackFrame(1).GetMethod().ReflectedType.ToString();
                }
            }

            // A message is written only when its severity is at or above the configured level in
            // the LogSeverity ordering.
            if (this.eLogMode <= severity)
            {
                if (Equals(eLogMode, LogSeverity.DEBUG) || Equals(eLogMode, LogSeverity.VERBOSE))
                {
                    sMessage = String.Format(_sBaseMessagePattern, sProcessName, sMethodName, sMessage);
                }
                // ERROR and WARN have their own logger calls; every other severity, including INFO
                // and DEBUG, goes to the plain WriteLogMsg.
                switch (severity)
                {
                    case LogSeverity.ERROR:
                        ServiceLogger.Instance.WriteLogErrorMsg(sMessage);
                        break;
                    case LogSeverity.WARN:
                        ServiceLogger.Instance.WriteLogWarningMsg(sMessage);
                        break;
                    default:
                        ServiceLogger.Instance.WriteLogMsg(sMessage);
                        break;
                }
            }
        }

		[SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
		public void PushLogs()
        {
            ServiceLogger.Instance.PushLogs();
        }

        public void WriteLogMsg(string sMessage, [CallerMemberName] string sMethodName = "", string sProcessName = "")
        {
            // The default severity is WARN, so plain calls such as Enter and Depart are written
            // whenever the configured level admits WARN.
            WriteLogMsg(sMessage, LogSeverity.WARN, sMethodName, sProcessName);
        }

        private AppConst.LogSeverity GetLogSeverity()
        {
            try
            {
                string strSeverity = GetConfigNodeValue("Log_Severity");
                // Enum.Parse is case-sensitive and throws on an empty string, so a missing
                // Log_Severity node ends up in the catch below.
                return (AppConst.LogSeverity)Enum.Parse(typeof(AppConst.LogSeverity), strSeverity);
            }
            catch (Exception e)
            {
                WriteLogMsg(e.Message, AppConst.LogSeverity.ERROR);
            }
            // Any parse failure yields DEPRECATED, which switches logging off.
            return AppConst.LogSeverity.DEPRECATED;
        }

        private void LoadConfigFile()
        {
            XmlDocument xmlConfigFile = new XmlDocument();

            if (File.Exists(_sConfigFilePath))
            {
                // LoadXml throws on malformed content, and Init wraps that error in an
                // AppException.
                xmlConfigFile.LoadXml(File.ReadAllText(_sConfigFilePath));
            }

            // With no file the document is empty, so this returns null and every later config
            // lookup returns an empty string.
            _configurationXML = xmlConfigFile.SelectSingleNode("configuration");
        }

        /// <summary>
        /// The task list is fixed in code rather than read from service.config. It holds six tasks,
        /// all in the CyveRel assembly, and each one names its runtime class and carries one
        /// parameter dictionary. Period values are stored as strings and converted later by
        /// GetParameter&lt;T&gt;.
        /// </summary>
        private List<Dictionary<string, object>> GetConfRuntimeList ()
        {
            string sRuntime = "CyveRel";

            List<Dictionary<string, object>> listRuntime = new List<Dictionary<string, object>>();
            Dictionary<string, object> dictParameter = new Dictionary<string, object> { { "Period", "30" } };

            listRuntime.Add(createConfTask("ArasES Scenario Manager"
                                         , sRuntime
                                         , "ScenarioManager"
                                         , new List<Dictionary<string, object>> { dictParameter } ));

            dictParameter = new Dictionary<string, object> { { "Period", "15" } };
            
            listRuntime.Add(createConfTask("ArasES State Reporter"
                                         , sRuntime
                                         , "StateReporter"
                                         , new List<Dictionary<string, object>> { dictParameter } ));
			
            dictParameter = new Dictionary<string, object> { { "Period", "15" } };
            
            listRuntime.Add(createConfTask("ArasES Log Reporter"
                                         , sRuntime
                                         , "LogReporter"
                                         , new List<Dictionary<string, object>> { dictParameter } ));

            dictParameter = new Dictionary<string, object> { { "Period", "60" } };

            listRuntime.Add(createConfTask("ArasES FileProcessors Manager"
                                         , sRuntime
                                         , "FileProcessorsManager"
                                         , new List<Dictionary<string, object>> { dictParameter }));

            // Workflow Manager gets an empty parameter dictionary, so GetParameter<int> for its
            // Period returns 0.
            dictParameter = new Dictionary<string, object>();

            listRuntime.Add(createConfTask("ArasES Workflow Manager"
                                         , sRuntime
                                         , "WorkflowManager"
                                         , new List<Dictionary<string, object>> { dictParameter }));

            dictParameter = new Dictionary<string, object> { { "Period", "15" } };

            listRuntime.Add(createConfTask("ArasES Index Reporter"
                                         , sRuntime
                                         , "IndexReporter"
                                         , new List<Dictionary<string, object>> { dictParameter }));

            return listRuntime;
        }

		[SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
		private Dictionary<string, object> createConfTask ( string sTaskName, string sAssembly, string sRuntime, List<Dictionary<string, object>> lstParams)
        {
            return new Dictionary<string, object> { { TASK_NAME, sTaskName }, { TASK_ASSEMBLY, sAssembly }, { TASK_RUNTIME, sRuntime }, { TASK_PARAMETERS , lstParams } };
        }

        public Dictionary<string,object> GetTask (string sTaskName)
        {
            Dictionary<string, object> dictRuntime = null;

            if (!String.IsNullOrEmpty(sTaskName))
            {
                // Returns the first entry whose name matches exactly, case-sensitively; an
                // unknown, null or empty name gives null.
                foreach (Dictionary<string, object> dictTaskRuntime in runtimeList)
                {
                    if (sTaskName.Equals(dictTaskRuntime[TASK_NAME]))
                    {
                        dictRuntime = dictTaskRuntime;
                        break;
                    }
                }
            }

            return dictRuntime;
        }

        public List<Dictionary<string, object>> GetParameters(string sTaskName)
        {
            List<Dictionary<string, object>> lstTaskParameters = null;

            Dictionary<string, object> dictTask = GetTask(sTaskName);
            if (dictTask != null && dictTask.ContainsKey(TASK_PARAMETERS))
            {
                // The cast holds for descriptors built by createConfTask; any other value type
                // stored under TASK_PARAMETERS would throw InvalidCastException.
                lstTaskParameters = (List<Dictionary<string, object>>)dictTask[TASK_PARAMETERS];
            }

            return lstTaskParameters;
        }

        public object GetParameter(string sTaskName, string sParameterName)
        {
            object oParameterValue = null;

            List<Dictionary<string, object>> lstTaskParameters = GetParameters(sTaskName);
            if (lstTaskParameters != null && lstTaskParameters.Count > 0)
            {
                // Every dictionary is scanned, so if several of them define the name, the last one
                // wins. A missing task or parameter name gives null.
                foreach (Dictionary<string, object> dictTaskParameter in lstTaskParameters)
                {
                    if (dictTaskParameter.ContainsKey(sParameterName))
                    {
                        oParameterValue = dictTaskParameter[sParameterName];
                    }
                }
            }

            return oParameterValue;
        }

        public T GetParameter<T>(string sTaskName, string sParameterName)
        {
            // Values must be strings. For example, GetParameter<int>("ArasES State Reporter",
            // "Period") reads "15", and the Int32 converter turns it into 15 using the invariant
            // culture.
            string sParameterValue = (string)GetParameter(sTaskName, sParameterName);
            if(!String.IsNullOrEmpty(sParameterValue))
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(sParameterValue);
            }

            // A missing or empty value gives default(T), which is 0 for int; ScenarioManager
            // treats 0 as "run once".
            return default(T);
        }

		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
		public static bool isRuntimeValid (Dictionary<string, object> dictRuntime)
        {
            // Only the three identifying keys are required and parameters are optional. A null
            // dictionary throws.
            return  dictRuntime.ContainsKey(TASK_NAME) &&
                    dictRuntime.ContainsKey(TASK_ASSEMBLY) &&
                    dictRuntime.ContainsKey(TASK_RUNTIME);
        }
    }
}
