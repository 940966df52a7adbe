/*
 * Bridges the engine's message bus and a serial port. Open, close and write messages from the
 * parent go to a ClientSerial instance, and that instance reports back through the
 * IClientSerialCallback methods, which post matching messages to the parent.
 */
using System;
using prineTia.Framework;

namespace prineTia.Connector.ClientSerial
{
	public class cnClientSerial : xConnectorBase, IClientSerialCallback
	{
		#region IClientSerialCallback Members

		void IClientSerialCallback.OnSerialError(eTransportError error_, string message_)
		{
			string 
			msg = String.Format("Error: {0} ({1})", message_, error_);
			m_log.Error(msg);
			PostToParent(new xmTransportError(ModuleUid, msg, error_));
		}

		void IClientSerialCallback.OnSerialConnected(ClientSerialParams serialParams_)
		{
			PostToParent(new xmResourceOpen(ModuleUid, Guid.Empty));
		}

		void IClientSerialCallback.OnSerialClosed()
		{
			PostToParent(new xmResourceClosed(ModuleUid, Guid.Empty));
		}

		void IClientSerialCallback.OnDataReceived(byte[] data_, int length_)
		{
			PostToParent(new xmDataAvailable(ModuleUid, Guid.Empty, 
				Guid.Empty, data_, length_));
		}

		void IClientSerialCallback.OnPacketSent(Guid packetUid_)
		{
			// Packets sent without an identifier are not confirmed to the parent.
			if (packetUid_ == Guid.Empty) return;
			PostToParent(new xmPacketSent(ModuleUid, Guid.Empty, 
				packetUid_));
		}
		#endregion

		public cnClientSerial(xModule module_, xParamDictionary params_,
			IPluginActivator activator_) : base(module_, params_, activator_)
		{
		}

		protected override void InitializeConnector()
		{
		}

		protected override void DestroyConnector()
		{
			if (m_port != null)
				m_port.Disconnect(false);
		}

		public override void ReceiveMessage(xmIMessage xm_)
		{
			// The dynamic cast resolves the HandleMessage overload at run time from the message's
			// actual type, so a message type with no matching overload throws a runtime binder
			// exception.
			HandleMessage((dynamic) xm_);
		}

		void HandleMessage(xmWriteData xm_)
		{
			m_port.AsyncWrite(xm_.PacketUid, xm_.Data);
		}

		void HandleMessage(xmCloseResource xm_)
		{
			m_port.Disconnect(true);
		}

		void HandleMessage(xmOpenResource xm_)
		{
			ClientSerialParams 
			serialParams = new ClientSerialParams(m_params);

			m_log.Info("xmOpenResource with params: {0}", 
				serialParams.PortName);

			// Each open builds a new port object from the current parameters, with this connector
			// as its callback.
			if (m_port != null)
				m_port.Disconnect(false);
			m_port = new ClientSerial(this, m_log);
			if (m_port != null)
				m_port.Connect(serialParams);
		}

        IClientSerial m_port;
	}
}
