/*
 * The ClientSocket connector: connects out to host_name:port_number when its translator opens the
 * resource, and posts what it reads, what it has sent and the link's errors to the translator, as
 * cnServerSocket does. A failed connect is reported after retry_interval seconds, as a Timeout
 * error and the resource closed (translators reopen on the one or the other), so they retry at
 * that pace.
 */
using System;
using System.Net.Sockets;
using prineTia.Framework;

namespace prineTia.Connector.ClientSocket
{
	/// <summary>
	/// Keeps one outgoing TCP connection. HandleMessage(xmOpenResource) connects on the
	/// message-queue thread, gives the connection a fresh resource uid and starts a chain of
	/// asynchronous reads; each completion posts its bytes to the translator and starts the next
	/// read. Writes go straight to the same NetworkStream. The read chain runs on pool threads and
	/// carries the uid it was started with. When that uid no longer matches m_ResourceUid, the
	/// connection was closed or replaced and the completion does nothing. End of stream and read
	/// errors are not closed on the read thread but posted to the connector's own queue as
	/// xmCloseResource.
	/// </summary>
	public class cnClientSocket : xConnectorBase
	{
		private TcpClient m_client;
		private NetworkStream m_stream;
		private Guid m_ResourceUid = Guid.Empty;
		/// <summary>
		/// Shared by every read; only one read is pending at a time, since EndRead starts the next
		/// read only after posting the bytes of the last.
		/// </summary>
		private readonly byte[] m_ReadBuf = new byte[4096];

		public cnClientSocket(xModule module_, xParamDictionary params_, IPluginActivator activator_)
			: base(module_, params_, activator_)
		{
		}

		protected override void DestroyConnector()
		{
			Close(false);
		}

		public override void ReceiveMessage(xmIMessage xm_)
		{
			HandleMessage((dynamic)xm_);
		}

		private void HandleMessage(xmOpenResource xm_)
		{
			if (m_client != null)
			{
				m_log.Error("HandleMessage(xmOpenResource) : already connected");
				return;
			}
			string host = m_params.ParamString("host_name");
			ushort port = m_params.ParamUShort("port_number");
			try
			{
				m_client = new TcpClient();
				m_client.Connect(host, port);
				m_stream = m_client.GetStream();
			}
			catch (Exception ex)
			{
				m_client = null;
				string msg = string.Format("Unable to connect to {0}:{1}: {2}", host, port, ex.Message);
				m_log.Warning(msg);
				// WaitOne returns true if ExitEvent is set during the wait, so a connector being
				// destroyed posts nothing; otherwise, with retry_interval 5, the error and the
				// closed resource reach the translator 5000 ms after the failed connect.
				if (!ExitEvent.WaitOne(m_params.ParamInt("retry_interval", "5") * 1000))
				{
					PostToParent(new xmTransportError(ModuleUid, Guid.Empty, msg, eTransportError.Timeout));
					PostToParent(new xmResourceClosed(ModuleUid, Guid.Empty));
				}
				return;
			}
			m_ResourceUid = Guid.NewGuid();
			m_log.Info("Connected to {0}:{1}", host, port);
			PostToParent(new xmResourceOpen(ModuleUid, m_ResourceUid));
			BeginRead(m_stream, m_ResourceUid);
		}

		private void HandleMessage(xmWriteData xm_)
		{
			if (m_stream == null)
			{
				m_log.Debug4("HandleMessage(xmWriteData) : not connected");
				return;
			}
			try
			{
				m_log.BinaryDump("Writing bytes: " + xm_.Data.Length, xm_.Data.RawUnsafeBuffer, xm_.Data.Length);
				m_stream.Write(xm_.Data.RawUnsafeBuffer, 0, xm_.Data.Length);
			}
			catch (Exception ex)
			{
				PostToParent(new xmTransportError(ModuleUid, m_ResourceUid, "Write failed: " + ex.Message, eTransportError.IoError));
				Close(true);
				return;
			}
			if (xm_.PacketUid != Guid.Empty)
				PostToParent(new xmPacketSent(ModuleUid, m_ResourceUid, xm_.PacketUid));
		}

		private void HandleMessage(xmCloseResource xm_)
		{
			if (xm_.ResourceUid == m_ResourceUid)
				Close(true);
		}

		private void BeginRead(NetworkStream stream_, Guid resourceUid_)
		{
			try
			{
				// The callback uses the captured stream and uid, not the fields, because Close
				// clears both while a read may still be pending.
				stream_.BeginRead(m_ReadBuf, 0, m_ReadBuf.Length, (ar_) => EndRead(ar_, stream_, resourceUid_), null);
			}
			catch (Exception ex)
			{
				ReadFailed(resourceUid_, ex);
			}
		}

		private void EndRead(IAsyncResult ar_, NetworkStream stream_, Guid resourceUid_)
		{
			int count;
			try
			{
				count = stream_.EndRead(ar_);
			}
			catch (Exception ex)
			{
				ReadFailed(resourceUid_, ex);
				return;
			}
			if (count <= 0)
			{
				// Closed by the other side: the queue thread closes our end and tells the translator.
				if (resourceUid_ == m_ResourceUid)
					Post(new xmCloseResource(ModuleUid, resourceUid_));
				return;
			}
			m_log.BinaryDump("Received bytes: " + count, m_ReadBuf, count);
			PostToParent(new xmDataAvailable(ModuleUid, resourceUid_, Guid.Empty, m_ReadBuf, count));
			BeginRead(stream_, resourceUid_);
		}

		private void ReadFailed(Guid resourceUid_, Exception ex_)
		{
			// Once the client is closed its pending read ends with an error or 0 bytes; the uid
			// check keeps that from being reported as a new failure.
			if (resourceUid_ != m_ResourceUid)
				return;
			PostToParent(new xmTransportError(ModuleUid, resourceUid_, "Read failed: " + ex_.Message, eTransportError.IoError));
			Post(new xmCloseResource(ModuleUid, resourceUid_));
		}

		private void Close(bool fNotifyParent_)
		{
			if (m_client == null)
				return;
			// m_ResourceUid is emptied before the client is closed, so the read that ends because
			// of the close already sees itself as stale; the saved copy still names the closed
			// connection in xmResourceClosed.
			Guid resourceUid = m_ResourceUid;
			m_ResourceUid = Guid.Empty;
			m_stream = null;
			m_client.Close();
			m_client = null;
			if (fNotifyParent_)
				PostToParent(new xmResourceClosed(ModuleUid, resourceUid));
		}
	}
}
