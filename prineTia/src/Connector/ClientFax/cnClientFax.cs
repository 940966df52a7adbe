/*
 * The ClientFax connector: it holds the stop mutex, serves local RPC on rpc_server_uid, starts the
 * FaxManJrProxy program with the fax queue (<module>-queue.db beside prineTia.db), answers its
 * Hello, opens and closes it with its params, saves each xwmFax routed to it into the queue, and
 * posts the proxy's fax reports to its translator as xmStatusReport. Mono keeps named mutexes
 * inside one process, so the proxy runs in an application domain of its own in this process.
 */
using System;
using System.IO;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Connector.ClientFax
{
	public class cnClientFax : xConnectorBase, IRpcServerCallback
	{
		private Mutex m_stopMutex;
		private xRpcApi m_rpc;
		private Thread m_proxyThread;
		private AppDomain m_proxyDomain;
		/// <summary>
		/// Manual-reset, so after the first Hello every later OpenResource passes the wait at once.
		/// </summary>
		private readonly ManualResetEvent m_helloEvent = new ManualResetEvent(false);
		private Guid m_proxyUid;
		private string m_queuePath;

		public cnClientFax(xModule module_, xParamDictionary params_, IPluginActivator activator_)
			: base(module_, params_, activator_)
		{
		}

		protected override void InitializeConnector()
		{
			m_queuePath = Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db");
			string mutex = m_params.ParamString("stop_mutex", "FaxManJr-proxy-mtx-FCBBDE39-D474-44B6-8B21-1230AA0664CC");
			Guid rpcUid = m_params.ParamGuid("rpc_server_uid", "{D112E70D-A065-4F25-96E1-4419ACB00C72}");
			// Created owned by the calling thread, so the proxy's WaitOne on this name blocks
			// until DestroyConnector releases it. That release must run on this same thread, since
			// a mutex can only be released by its owner.
			m_stopMutex = new Mutex(true, mutex);
			m_rpc = new xRpcApi(this, m_log, rpcUid);
			// Listening starts before the proxy runs, so its Hello request has a server to reach.
			m_rpc.StartListening();

			string[] args = { "--mtx", mutex, "--rpc", rpcUid.ToString(), "--queue", m_queuePath, "--log-level", m_params.GetLogLevel().ToString() };
			m_proxyThread = new Thread(() =>
			{
				try
				{
					// The domain is stored from inside the thread, so DestroyConnector finds null
					// if the thread has not got this far or creation failed.
					m_proxyDomain = AppDomain.CreateDomain("FaxManJrProxy");
					// ExecuteAssembly blocks this background thread until the proxy's Main
					// returns.
					m_proxyDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FaxManJrProxy.exe"), args);
				}
				catch (Exception ex)
				{
					m_log.Error("FaxManJrProxy: " + ex.Message);
				}
			}) { IsBackground = true, Name = "FaxManJrProxy" };
			m_proxyThread.Start();
		}

		protected override void DestroyConnector()
		{
			m_stopMutex.ReleaseMutex();
			// Waits up to 10 seconds for the proxy to exit after the release, then unloads its
			// domain regardless.
			m_proxyThread.Join(10000);
			if (m_proxyDomain != null)
				AppDomain.Unload(m_proxyDomain);
			m_rpc.Destroy();
		}

		public override void ReceiveMessage(xmIMessage xm_)
		{
			// The dynamic cast picks the HandleMessage overload by the runtime type of the
			// message.
			HandleMessage((dynamic)xm_);
		}

		private void HandleMessage(xmOpenResource xm_)
		{
			// proxy_init_timeout is in seconds: the default "30" waits 30000 ms for Hello.
			if (!m_helloEvent.WaitOne(m_params.ParamInt("proxy_init_timeout", "30") * 1000))
			{
				PostToParent(new xmTransportError(ModuleUid, "FaxManJrProxy did not say Hello", eTransportError.Timeout));
				return;
			}
			var resp = m_rpc.CallServer(m_proxyUid, new xwmRpcRequest(kvRequestCode.OpenResource) { Params = m_params.Clone() }) as xwmRpcResponse;
			// A null response, or any status but Success, counts as a refusal.
			if (resp?.StatusCode != kvStatusCode.Success)
			{
				PostToParent(new xmTransportError(ModuleUid, "FaxManJrProxy refused OpenResource", eTransportError.Fatal));
				return;
			}
			PostToParent(new xmResourceOpen(ModuleUid, Guid.Empty));
		}

		private void HandleMessage(xmCloseResource xm_)
		{
			// The proxy's reply is not checked; closed is reported either way.
			m_rpc.CallServer(m_proxyUid, new xwmRpcRequest(kvRequestCode.CloseResource));
			PostToParent(new xmResourceClosed(ModuleUid, Guid.Empty));
		}

		private void HandleMessage(xmRoutedWireMessage xm_)
		{
			if (xm_.xwmMessage is xwmFax fax)
			{
				m_log.Info("Queueing fax {0} '{1}' to {2}", fax.MessageUid, fax.DocumentName, fax.PhoneNumber.PhoneNumber);
				xFaxQueueTable.Save(fax, () => m_queuePath);
			}
		}

		xWireMessageBase IRpcServerCallback.OnMessage(xWireMessageBase xwm_)
		{
			var req = (xwmRpcRequest)xwm_;
			switch (req.RequestCode)
			{
				case kvRequestCode.Hello:
					m_proxyUid = req.SendingEntityUid;
					m_log.Info("FaxManJrProxy {0} said Hello", m_proxyUid);
					m_helloEvent.Set();
					break;
				case kvRequestCode.FaxOperation:
					m_log.Info("Fax {0}: {1} {2} {3}", req.Params.ParamString("message_uid", ""), req.StatusCode, req.ErrorCode, req.Message);
					// A missing message_uid parses to Guid.Empty, while a malformed one makes
					// Guid.Parse throw.
					string uid = req.Params.ParamString("message_uid", Guid.Empty.ToString());
					PostToParent(new xmStatusReport(ModuleUid, Guid.Empty, req.StatusCode, req.Params)
					{
						RefMessageUid = Guid.Parse(uid),
						ErrorCode = req.ErrorCode,
						StatusMessage = req.Message,
					});
					break;
			}
			// Every request, including codes not handled above, is answered with Success.
			return new xwmRpcResponse(kvStatusCode.Success);
		}
	}
}
