/*
 * Bridges the module's message queue and ServerSocket. ReceiveMessage dispatches each message
 * through dynamic to the HandleMessage overload for its runtime type, and the
 * IServerSocketCallback methods turn socket events into messages posted to the parent.
 * xmOpenResource creates and binds the single server; write and close messages need it to exist
 * first.
 */
using prineTia.Framework;
using System;

namespace prineTia.Connector.ServerSocket {
  public class cnServerSocket : xConnectorBase, IServerSocketCallback {
    // ---------------------------------------------------------------------
    // members
    private IServerSocket m_server;
    private ServerSocketParams m_socketParams;

    // ---------------------------------------------------------------------
    // IServerSocketCallback implementation
    void IServerSocketCallback.OnSocketError(Guid resourceUid_, eTransportError error_, string message_) {
      string sOut = string.Format("Error: {0} ({1})", message_, error_);
      // Only Exception errors reach the parent as xmTransportError; ResourceNotFound and the rest
      // are only logged.
      switch (error_) {
        case eTransportError.Exception:
          m_log.Error(sOut);
          PostToParent(new xmTransportError(ModuleUid, resourceUid_, sOut, error_, null));
          break;
        default:
          m_log.Error(sOut);
          break;
      }
    }

    void IServerSocketCallback.OnClientConnected(Guid resourceUid_) {
      PostToParent(new xmResourceOpen(ModuleUid, resourceUid_));
    }

    void IServerSocketCallback.OnSocketClosed(Guid resourceUid_) {
      PostToParent(new xmResourceClosed(ModuleUid, resourceUid_));
    }

    /// <summary>
    /// The array is the connection's read buffer, reused by its next read; length_ marks the valid
    /// bytes.
    /// </summary>
    void IServerSocketCallback.OnDataReceived(Guid resourceUid_, byte[] data_, int length_) {
      // in not a packet response, so PacketUid is set to Guid.Empty
      PostToParent(new xmDataAvailable(ModuleUid, resourceUid_, Guid.Empty, data_, length_));
    }

    void IServerSocketCallback.OnPacketSent(Guid resourceUid_, Guid packetUid_) {
      // Writes carrying Guid.Empty as packet uid produce no xmPacketSent.
      if (packetUid_ == Guid.Empty)
        return;

      // we need to send a response when the packet is sent successfully
      PostToParent(new xmPacketSent(ModuleUid, resourceUid_, packetUid_));
    }

    // ---------------------------------------------------------------------
    // public
    public cnServerSocket(xModule module_,
        xParamDictionary params_,
        IPluginActivator activator_)
      : base(module_, params_, activator_) {
    }

    public override void Initialize(xIMessageQueHandler parent_) {
      base.Initialize(parent_);
    }

    public override void Destroy() {
      try {
        // The finally runs base.Destroy even when tearing down the server throws.
        if (m_server != null)
          m_server.Destroy();
      } finally {
        base.Destroy();
      }
    }

    public override void ReceiveMessage(xmIMessage xm_) {
      // Overload resolution happens at run time, so a message type with no matching HandleMessage
      // makes the runtime binder throw.
      HandleMessage((dynamic)xm_);
    }

    // ---------------------------------------------------------------------
    // private
    private void HandleMessage(xmWriteData xm_) {
      if (m_server == null) {
        m_log.Debug4("HandleMessage(xmWriteData) : m_server is null");
        return;
      }
      m_server.AsyncWrite(xm_.ResourceUid, xm_.PacketUid, xm_.Data);
    }

    private void HandleMessage(xmOpenResource xm_) {
      // One server per connector: a second open is logged and ignored, with no error message to
      // the parent.
      if (m_server != null) {
        m_log.Error("HandleMessage(xmOpenResource) : socket already bound");
        return;
      }

      // Parameters are built from the connector's m_params when the open arrives, not at
      // construction.
      m_socketParams = new ServerSocketParams(m_params);
      if (m_socketParams.UseTLS) {
        if (m_socketParams.TlsCertificate == null) {
          m_log.Warning("Requested TLS, but no SSL certificate provided");
        } else {
          m_log.Debug("TLS started, traffic encrypted.\nServer certificate info:\n\t" +
            string.Format("Issuer = {0}\n\t", m_socketParams.TlsCertificate.Issuer) +
            string.Format("Subject = {0}\n\t", m_socketParams.TlsCertificate.SubjectName.Name) +
            string.Format("Effective = {0}\n\t", m_socketParams.TlsCertificate.GetEffectiveDateString()) +
            string.Format("Expires = {0}", m_socketParams.TlsCertificate.GetExpirationDateString()));
        }
      }

      m_server = new ServerSocket(this, m_log);
      m_server.BindAndListen(m_socketParams);
    }

    private void HandleMessage(xmCloseResource xm_) {
      if (m_server == null) {
        m_log.Debug4("HandleMessage(xmDisconnect) : m_server is null");
        return;
      }
      // Closing a client whose Guid is unknown ends in ResourceNotFound, which OnSocketError only
      // logs.
      m_server.DisconnectResource(xm_.ResourceUid);
    }
  }
}
