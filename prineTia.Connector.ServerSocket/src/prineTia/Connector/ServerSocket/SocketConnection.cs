/*
 * Owns one accepted socket and the stream over it, optionally upgraded to TLS by StartTls before
 * reading starts. Writes are serialized: one BeginWrite is outstanding at a time, guarded by
 * m_SyncRoot, and later writes wait in m_WriteQue until EndAsyncWrite chains them in order. Reads
 * loop through AsyncRead and EndAsyncRead over one reused buffer until the peer closes or an error
 * occurs. Disconnect closes the socket, tells ServerSocket to drop the map entry unless the server
 * started the disconnect, and optionally raises OnSocketClosed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using prineTia.Framework;
using prineTia.Framework.Connector;

namespace prineTia.Connector.ServerSocket {
  class SocketConnection {
    // ---------------------------------------------------------------------
    // members
    private object m_SyncRoot = new object();
    private Guid m_uid = Guid.NewGuid();
    private IServerSocketCallback m_cb = null;
    private ILogger m_log = null;
    private ServerSocket m_server;
    private Socket m_sock = null;
    private Stream m_stream = null;
    private IPEndPoint m_epRemote = null; // valid after disconnect
    /// <summary>
    /// True while a BeginWrite is in flight; error paths clear it and the queue before calling
    /// Disconnect, so its drain wait ends at once instead of running the full 3 s.
    /// </summary>
    private bool m_fWritePending = false;
    private byte[] m_ReadBuf = null;
    private Queue<Packet> m_WriteQue = new Queue<Packet>();

    /// <summary>
    /// Set for the duration of Disconnect; while set, reads, writes and StartTls return without
    /// doing anything.
    /// </summary>
    private volatile bool m_fDisconnecting = false;

    /// <summary>
    /// Called from the accept completion before the connection is registered, it blocks that thread
    /// for up to TlsAuthTimeout; on success the SSL stream replaces m_stream, and on false the
    /// caller drops the connection. Its disconnects pass fServerInitiated true since no map entry
    /// exists to remove.
    /// </summary>
    public bool StartTls(ServerSocketParams socketParams_) {
      if (m_fDisconnecting)
        return false;

      if (socketParams_.TlsCertificate == null) {
        m_log.Warning("Requested Start TLS, but no TLS Certificate provided. Skipping TLS, traffic is NOT encrypted.");
        return false;
      }

      try {
        SslStream sslStream = new SslStream(m_stream, false, ValidateRemoteCert);
        // No client certificate is required, TLS 1.1 and 1.2 are allowed, and certificate
        // revocation is not checked.
        var aRes = sslStream.BeginAuthenticateAsServer(socketParams_.TlsCertificate, false, System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12, false, null, null);
        var bGotResponse = aRes.AsyncWaitHandle.WaitOne(socketParams_.TlsAuthTimeout, false);
        if (!bGotResponse) {
          // A timed-out handshake closes the socket without OnSocketClosed, since the owner never
          // got OnClientConnected for it.
          Disconnect(false, true);
          return false;
        }
        try {
          sslStream.EndAuthenticateAsServer(aRes);
        } catch (Exception exc_) {
          m_cb.OnSocketError(m_uid, eTransportError.ServiceUnavailable, "Cant't Start TLS [2]:" + exc_.Message);
          Disconnect(false, true);
          return false;
        }

        m_log.Debug("TLS stream: " +
          (sslStream.IsServer ? "Server" : "Client") +
          (sslStream.IsAuthenticated ? ", Authenticated" : string.Empty) +
          (sslStream.IsMutuallyAuthenticated ? ", Mutually Authenticated" : string.Empty) +
          (sslStream.IsEncrypted ? ", Encrypted" : string.Empty) +
          (sslStream.IsSigned ? ", Signed" : string.Empty));

        m_stream = sslStream;
        return true;
      } catch (Exception exc_) {
        m_fWritePending = false;
        m_WriteQue.Clear();
        m_cb.OnSocketError(m_uid, eTransportError.ServiceUnavailable, "Can't start TLS: " + exc_.Message);
        // Unlike the paths above, this one also raises OnSocketClosed.
        Disconnect(true, true);
        return false;
      }
    }

    // ---------------------------------------------------------------------
    // public
    public SocketConnection(ServerSocket server_,
        IServerSocketCallback cb_, ILogger log_, Socket sock_) {
      m_server = server_;
      m_cb = cb_;
      m_log = log_;
      m_sock = sock_;
      m_stream = new NetworkStream(m_sock, false);
    }

    /// <summary>
    /// Reads the peer address from the live socket and caches it in m_epRemote; returns null once
    /// DisposeSocket has run.
    /// </summary>
    public IPEndPoint RemoteEndpoint {
      get {
        if (m_sock == null)
          return null;
        m_epRemote = m_sock.RemoteEndPoint as IPEndPoint;
        return m_epRemote;
      }
    }

    public bool isConnected {
      get {
        if (m_sock == null)
          return false;

        return m_sock.Connected;
      }
    }

    public Guid Uid {
      get {
        return m_uid;
      }
    }

    public void Disconnect(bool fNotifyParent_, bool fServerInitiated_ = false) {
      // don't allow multiple disconnects for the same connection here
      if (m_fDisconnecting)
        return;
      m_fDisconnecting = true;

      // if a disconnect is happening anywhere, it might be in the
      // middle of a write - we wait up to 3 s for the write que to
      // drain before closing the socket (a peer that reads nothing
      // would hold it forever)
      for (int waited = 0; (m_WriteQue.Count > 0 || m_fWritePending) && waited < 3000; waited += 10)
        System.Threading.Thread.Sleep(10);

      // Returning here, with the socket already disposed, leaves m_fDisconnecting set, so later
      // reads, writes and disconnects on this object do nothing.
      if (m_sock == null)
        return;
      DisposeSocket();

      // Connection-side closes pass fServerInitiated false so ServerSocket.ResourceDisconnected
      // drops the map entry and may re-arm an accept; server-side closes have removed it already.
      try {
        // notify server that the connection is gone
        if (!fServerInitiated_)
          m_server.ResourceDisconnected(m_uid);
        if (fNotifyParent_)
          m_cb.OnSocketClosed(m_uid);
      } catch (Exception exc_) {
        m_cb.OnSocketError(m_uid, eTransportError.Application, "Exception from OnSocketClosed() callback: " + exc_.Message + "\n");
      }
      m_fDisconnecting = false;
    }

    /// <summary>
    /// Each step has its own catch so a failing LingerState or Shutdown still lets Close run; the
    /// null m_sock is what EndAsyncRead and Disconnect test to see the socket is gone.
    /// </summary>
    private void DisposeSocket() {
      if (m_sock == null)
        return;

      // linger state 0 - don't linger wait for gracefull closure
      try {
        m_sock.LingerState = new LingerOption(true, 0);
      } catch (Exception exc_) {
        m_log.Debug4(string.Format("Exception trying to set m_sock.LingerState: {0}", exc_.Message));
      }
      try {
        m_sock.Shutdown(SocketShutdown.Both);
      } catch (Exception exc_) {
        m_log.Debug4(string.Format("Exception trying to call m_sock.Shutdown(): {0}", exc_.Message));
      }
      try {
        m_sock.Close();
      } catch (Exception exc_) {
        m_log.Debug4(string.Format("Exception trying to call m_sock.Close(): {0}", exc_.Message));
      }
      m_sock = null; // mark that we have disposed resourceso they are not used any more
    }

    // async record-based write
    public void AsyncWrite(Guid packetUid_, String data_) {
      if (m_fDisconnecting)
        return;
      if (m_stream == null) {
        m_cb.OnSocketError(m_uid, eTransportError.Exception, "Network Stream unavailable.");
        return;
      }

      byte[] abData = PacketEncoding.GetBytes(data_);
      AsyncWrite(packetUid_, abData, abData.Length);
    }

    // async record-based write
    public void AsyncWrite(Guid packetUid_, PacketBuffer data_) {
      AsyncWrite(packetUid_, data_.RawUnsafeBuffer, data_.Length);
    }

    public void AsyncWrite(Guid packetUid_, PacketBuffer data_, int length_) {
      AsyncWrite(packetUid_, data_.RawUnsafeBuffer, length_);
    }

    public void AsyncWrite(Guid packetUid_, byte[] data_) {
      AsyncWrite(packetUid_, data_, data_.Length);
    }

    public void AsyncWrite(Guid packetUid_, byte[] data_, int length_) {
      if (m_fDisconnecting)
        return;
      if (m_stream == null) {
        m_cb.OnSocketError(m_uid, eTransportError.Exception, "Network Stream unavailable.");
        return;
      }

      lock (m_SyncRoot) {
        // While a write is in flight the buffer is queued; queued packets are later written in
        // full, so a longer buffer is first cut to its first length_ bytes, e.g. a 1024-byte
        // buffer with length_ 10 queues 10 bytes.
        if (m_fWritePending) {
          // enqueue buffer for subsequent delivery
          if (data_.Length == length_) {
            m_WriteQue.Enqueue(new Packet { uid = packetUid_, data = data_ });
          } else {
            m_WriteQue.Enqueue(new Packet { uid = packetUid_, data = data_.Extract(0, length_) });
          }
          return;
        }

        m_fWritePending = true;
        try {
          m_log.BinaryDump("Writing bytes: " + data_.Length, data_, length_);
          // The packet Guid travels as AsyncState so the completion can report which packet
          // finished.
          m_stream.BeginWrite(data_, 0, length_, new AsyncCallback(EndAsyncWrite), packetUid_);
        } catch (Exception exc_) {
          m_fWritePending = false;
          m_WriteQue.Clear();
          m_cb.OnSocketError(m_uid, eTransportError.Exception, "Can't write to stream: " + exc_.Message);

          // disconnect socket on exception, not LISTEN
          Disconnect(true);
        }
      }
    }

    /// <summary>
    /// Under the same lock AsyncWrite uses, starts the oldest queued packet or, with the queue
    /// empty, clears m_fWritePending and raises OnPacketSent; a failure drops all queued packets
    /// and disconnects with notification.
    /// </summary>
    private void EndAsyncWrite(IAsyncResult ar_) {
      lock (m_SyncRoot) {
        try {
          if (ar_ != null)
            m_stream.EndWrite(ar_);

          if (m_WriteQue.Count > 0) { // there are enqueued packets - write them to stream
            Packet packet = m_WriteQue.Dequeue();
            if (ar_ != null && packet.uid != (Guid)ar_.AsyncState)
              m_cb.OnPacketSent(m_uid, (Guid)ar_.AsyncState);

            m_log.BinaryDump("Writing bytes (dequeued): " + packet.data.Length, packet.data, packet.data.Length);
            m_stream.BeginWrite(packet.data, 0, packet.data.Length, new AsyncCallback(EndAsyncWrite), packet.uid);
          } else {
            m_fWritePending = false;
            m_cb.OnPacketSent(m_uid, (Guid)ar_.AsyncState);
          }
        } catch (Exception exc_) {
          m_fWritePending = false;
          m_WriteQue.Clear();
          m_cb.OnSocketError(m_uid, eTransportError.Exception, "Can't write to stream: " + exc_.Message);

          // disconnect socket on exception, not LISTEN
          Disconnect(true);
        }
      }
    }

    /// <summary>
    /// The 1024-byte buffer is allocated on the first call and reused; the next read starts only
    /// after OnDataReceived returns, so the bytes passed there are overwritten by the following
    /// read.
    /// </summary>
    public void AsyncRead() {
      if (m_fDisconnecting)
        return;
      if (m_stream == null) {
        m_cb.OnSocketError(m_uid, eTransportError.Exception, "Network Stream unavailable.");
        return;
      }

      if (m_ReadBuf == null)
        m_ReadBuf = new byte[1024];

      m_stream.BeginRead(m_ReadBuf, 0, m_ReadBuf.Length, new AsyncCallback(EndAsyncRead), this);
    }

    private void EndAsyncRead(IAsyncResult ar_) {
      try {
        // A null socket means Disconnect already disposed it, so this completion is ignored.
        if (m_sock == null)
          return;

        object uidAsyncState = ar_.AsyncState;
        int nBytesRecv = 0;
        try {
          nBytesRecv = m_stream.EndRead(ar_);
        } catch (IOException ioex_) {
          if (ioex_.InnerException == null)
            throw;
            
          m_cb.OnSocketError(m_uid, eTransportError.Exception, ioex_.InnerException.Message);
          lock (m_SyncRoot) {
            m_fWritePending = false;
            m_WriteQue.Clear();
          }
          // nBytesRecv stays 0 after this branch, so the closed-connection block below runs too;
          // its Disconnect then finds m_sock null and returns early.
          Disconnect(true);
        }

        // if the connection has closed
        if (nBytesRecv == 0) {
          // Zero bytes from EndRead means the peer closed its side of the connection.
          lock (m_SyncRoot) {
            m_fWritePending = false;
            m_WriteQue.Clear();
          }
          Disconnect(true);
          return;
        }

        try {
          m_log.BinaryDump("Received bytes: " + nBytesRecv, m_ReadBuf, nBytesRecv);
          m_cb.OnDataReceived(m_uid, m_ReadBuf, nBytesRecv);
        } catch (Exception exc_) {
          // A throwing OnDataReceived is reported as an Application error and reading continues.
          m_cb.OnSocketError(m_uid, eTransportError.Application, "Exception from OnDataReceived() callback: " + exc_.Message + "\n");
        }

        // if it's not closing, begin the next read
        if (!m_fDisconnecting && isConnected)
          AsyncRead();
      } catch (ObjectDisposedException) {
        // The stream or socket was disposed under a pending read; write state is reset without
        // reporting an error.
        lock (m_SyncRoot) {
          m_fWritePending = false;
          m_WriteQue.Clear();
        }
      } catch (Exception exc_) {
        lock (m_SyncRoot) {
          m_fWritePending = false;
          m_WriteQue.Clear();
        }
        m_cb.OnSocketError(m_uid, eTransportError.Exception, exc_.Message);
        Disconnect(true);
      }
    }

    // ValidateRemoteCert
    //
    // Called during the TLS handshake: a client without a certificate is
    // accepted, a certificate that is presented must validate.
    // 
    private bool ValidateRemoteCert(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
      if (certificate == null)
        return true;
      return sslPolicyErrors == SslPolicyErrors.None;
    }
  }
}
