/*
 * Base for periodic service tasks. A subclass implements Run, and Init attaches the shared context
 * and marks the task as running. Shutdown clears that flag so that a Run loop which polls
 * bIsRunning can stop. Init must be called before Run or Shutdown, because both log through
 * appContext, which is null until Init sets it.
 */
using ArasES_TaskManager;
using System.Diagnostics.CodeAnalysis;


namespace CyveRel
{
    public abstract class RuntimeAppTask : AppTask
    {
        protected string _sClassName;
        protected string _sTaskName;

        protected bool _bIsRunning;
        private int _iPeriod;

        protected AppContext _appContext;

        public abstract void Run();

        protected RuntimeAppTask(string sTaskName)
        {
            _sClassName = this.GetType().Name;
            _sTaskName = sTaskName;
        }

        public bool bIsRunning
        {
            get { return this._bIsRunning; }
            set { this._bIsRunning = value; }
        }
        public string sTaskName
        {
            get { return _sTaskName; }
        }
        public AppContext appContext
        {
            get { return _appContext; }
            set { this._appContext = value; }
        }
        public int iPeriod
        {
            get { return this._iPeriod; }
            set { this._iPeriod = value; }
        }

        public void Init(AppContext context)
        {
            this.appContext = context;
            appContext.WriteLogMsg("Enter");
            bIsRunning = true;

            appContext.WriteLogMsg("Depart");
        }

        public void Shutdown()
        {
            appContext.WriteLogMsg("Enter");

            // Only a running task is shut down. A second call, or a call made before Init set the
            // flag, only logs Enter and Depart.
            if (bIsRunning)
            {
                appContext.WriteLogMsg("Shutdown has been invoked for task: " + sTaskName
                                    ,AppConst.LogSeverity.INFO);
				AppSleep.ForSeconds(1);

                ShutdownSubProcesses();

                bIsRunning = false;
            }

            appContext.WriteLogMsg("Depart");
        }

		/// <summary>
		/// Hook for subclasses to stop their own workers. It runs after the one-second pause and
		/// before bIsRunning becomes false.
		/// </summary>
		[SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
		public virtual void ShutdownSubProcesses()
        {
        }
    }
}
