/*
 * What every plug-in (translator or connector) is built on: its module row and params, its log,
 * its own message queue served by its own thread, and the link to the parent handler it posts to.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace prineTia.Framework
{
    public abstract class xPluginBase : xIPlugin, IProvideLoggerContext
    {
        protected ILogger m_log;
        protected xModule m_module;
        protected xParamDictionary m_params;
        protected IPluginActivator m_activator;
        private Thread m_MsgQueThread;

        public Guid ModuleUid { get; }
        public string ModuleName { get; }
        public BlockingCollection<xmIMessage> MsgQue { get; } = new BlockingCollection<xmIMessage>();
        public ManualResetEvent ExitEvent { get; } = new ManualResetEvent(false);
        public ILogger Log => m_log;
        public xIMessageQueHandler ParentHandler { get; private set; }

        string IProvideLoggerContext.LogDirectory => "prineTia";
        string IProvideLoggerContext.CallerName => ModuleName;
        LL IProvideLoggerContext.MaxLogLevel => m_params.GetLogLevel();

        protected xPluginBase(xModule module_, xParamDictionary params_, IPluginActivator activator_)
        {
            m_module = module_;
            m_params = params_ ?? new xParamDictionary();
            m_activator = activator_;
            ModuleUid = module_.module_uid;
            ModuleName = module_.module_name;
            m_log = new Logger(this);
        }

        public virtual void Initialize(xIMessageQueHandler parent_)
        {
            ParentHandler = parent_;
            m_MsgQueThread = new Thread(() => this.MsgQueThreadProc()) { Name = ModuleName, IsBackground = true };
            m_MsgQueThread.Start();
        }

        public virtual void Destroy()
        {
            Post(new xmQuit(ModuleUid));
            ExitEvent.Set();
            if (m_MsgQueThread != null && m_MsgQueThread != Thread.CurrentThread)
                m_MsgQueThread.Join(5000);
        }

        public void Post(xmIMessage xm_)
        {
            MsgQue.Add(xm_);
        }

        public void PostToParent(xmIMessage xm_)
        {
            ParentHandler?.Post(xm_);
        }

        public abstract void ReceiveMessage(xmIMessage xm_);

        /// <summary>
        /// Takes the messages a plug-in has no HandleMessage overload for: the plug-ins dispatch with
        /// HandleMessage((dynamic)xm_).
        /// </summary>
        protected void HandleMessage(xmIMessage xm_)
        {
            m_log.Debug4("{0}: no handler for {1}", ModuleName, xm_.GetType().Name);
        }
    }
}
