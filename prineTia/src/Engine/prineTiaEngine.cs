/*
 * The engine: the root message handler of the plug-ins. It loads the enabled translators of
 * prineTia.db (each loads its own connector), starts them, and passes every routed message a
 * plug-in posts to the plug-in (translator or connector) whose module_uid is the message's
 * recipient.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Core
{
	public class prineTiaEngine : xIMessageQueHandler, IProvideLoggerContext
	{
		private readonly ILogger m_log;
		private readonly PluginActivator m_activator = new PluginActivator();
		private readonly Dictionary<Guid, xIPlugin> m_plugins = new Dictionary<Guid, xIPlugin>();
		// Every running plug-in, connectors too, by module_uid: where routed messages go.
		private readonly ConcurrentDictionary<Guid, xIPlugin> m_modules = new ConcurrentDictionary<Guid, xIPlugin>();
		private readonly List<DeviceInfo> m_devices = new List<DeviceInfo>();
		private readonly List<Guid> m_deviceListWanted = new List<Guid>();
		private Thread m_MsgQueThread;

		public BlockingCollection<xmIMessage> MsgQue { get; } = new BlockingCollection<xmIMessage>();
		public ManualResetEvent ExitEvent { get; } = new ManualResetEvent(false);
		public ILogger Log => m_log;
		public xIMessageQueHandler ParentHandler => null;
		public Guid EngineUid => ConfigDb.Instance.EngineUid;

		string IProvideLoggerContext.LogDirectory => "prineTia";
		string IProvideLoggerContext.CallerName => "prineTia";
		LL IProvideLoggerContext.MaxLogLevel => ((IProvideLoggerContext)ConfigDb.Instance).MaxLogLevel;

		public prineTiaEngine(string dbPath_, Action<string> logged_ = null)
		{
			ConfigDb.OpenInstance(dbPath_);
			m_log = logged_ == null ? new Logger(this) : new Logger(this, logged_);
			m_activator.Loaded += (plugin) => m_modules[plugin.ModuleUid] = plugin;
		}

		/// <summary>
		/// Loads the enabled translators by ordinal, initializes them, then asks each for its device
		/// info and runs it.
		/// </summary>
		public void Start()
		{
			m_log.Info("prineTia engine {0} ({1}) starting from {2}", ConfigDb.Instance.EngineName, EngineUid, ConfigDb.Instance.DatabasePath);
			m_MsgQueThread = new Thread(() => this.MsgQueThreadProc()) { Name = "prineTia", IsBackground = true };
			m_MsgQueThread.Start();

			foreach (xModule module in ConfigDb.Instance.ReadModuleInfo(ModuleType.system.ToString(), ModuleType.translator))
			{
				try
				{
					xIPlugin plugin = m_activator.LoadPlugin(module);
					plugin.Initialize(this);
					m_plugins.Add(plugin.ModuleUid, plugin);
					m_log.Info("Loaded {0} ({1}) from {2}", module.module_name, module.module_uid, module.image_name);
				}
				catch (Exception ex)
				{
					m_log.Error("Unable to start module {0}: {1}", module.module_name, ex.Message);
					m_modules.TryRemove(module.module_uid, out _);
				}
			}
			foreach (xIPlugin plugin in m_plugins.Values)
				plugin.Post(new xmDeviceInfoReq(EngineUid));
			foreach (xIPlugin plugin in m_plugins.Values)
				plugin.Post(new xmRun(EngineUid));
		}

		/// <summary>
		/// Stops the plug-ins in the reverse order of their start, then the engine's own queue.
		/// </summary>
		public void Stop()
		{
			m_log.Info("prineTia engine stopping");
			foreach (xIPlugin plugin in m_plugins.Values.Reverse())
			{
				try
				{
					plugin.Destroy();
				}
				catch (Exception ex)
				{
					m_log.Error("Unable to stop module {0}: {1}", plugin.ModuleName, ex.Message);
				}
			}
			Post(new xmQuit(EngineUid));
			ExitEvent.Set();
			m_MsgQueThread?.Join(5000);
			ConfigDb.CloseInstance();
		}

		public void Post(xmIMessage xm_)
		{
			MsgQue.Add(xm_);
		}

		public void PostToParent(xmIMessage xm_)
		{
		}

		public void ReceiveMessage(xmIMessage xm_)
		{
			HandleMessage((dynamic)xm_);
		}

		#region handlers
		private void HandleMessage(xmRoutedMessage xm_)
		{
			xIPlugin recipient;
			if (!m_modules.TryGetValue(xm_.RecipientUid, out recipient))
			{
				m_log.Warning("{0} from {1}: no running module {2}", xm_.GetType().Name, xm_.SourceUid, xm_.RecipientUid);
				return;
			}
			recipient.Post(xm_);
		}

		private void HandleMessage(xmDeviceInfoAvailable xm_)
		{
			if (xm_.DevInfo != null)
				m_devices.Add(xm_.DevInfo);
			// What plug-ins post to QuaritoDataServerUid goes to the module that is the DataServer.
			if (xm_.DevInfo?.DeviceType == kvDeviceType.DataServer)
				ConfigDb.Instance.QuaritoDataServerUid = xm_.DevInfo.DeviceUid;
			if (xm_.fWantDeviceList)
				m_deviceListWanted.Add(xm_.SourceUid);
			// The list goes out once every running translator has told its device info.
			if (m_devices.Count < m_plugins.Count)
				return;
			foreach (Guid uid in m_deviceListWanted)
			{
				var list = new xmDeviceListAvailable(EngineUid);
				list.Devices.AddRange(m_devices.Select((d) => new DeviceInfo(d)));
				m_plugins[uid].Post(list);
			}
			m_deviceListWanted.Clear();
		}

		private void HandleMessage(xmError xm_)
		{
			m_log.Error("{0} from {1}: {2}", xm_.GetType().Name, xm_.SourceUid, xm_.Message);
		}

		private void HandleMessage(xmIMessage xm_)
		{
			m_log.Debug4("No handler for {0}", xm_.GetType().Name);
		}
		#endregion
	}
}
