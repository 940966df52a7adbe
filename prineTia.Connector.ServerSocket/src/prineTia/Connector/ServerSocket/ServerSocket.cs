/*
 * Accepts TCP clients on one port, wraps each in a SocketConnection keyed by its Guid in a
 * concurrent map, and reports its errors through the callback given at construction instead of
 * throwing them. One accept is pending at a time; each completion registers the connection,
 * notifies the owner, starts its read loop and re-arms. ConnectionLimit 0 never listens, a
 * negative value means no limit, and a positive one closes the listen socket when the map is full
 * and reopens it when an entry is removed.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using prineTia.Framework;
using prineTia.Framework.Connector;

namespace prineTia.Connector.ServerSocket {
  public class ServerSocket : IServerSocket, IProvideLoggerContext {
    // ---------------------------------------------------------------------
    // members
    private object m_SyncRoot = new object();
    private ILogger m_log = null;
    private IServerSocketCallback m_cb = null;
    private ServerSocketParams m_SocketParams;
    /// <summary>
    /// Set first by Destroy so BindAndListen and AttemptToBeginAccept become no-ops and no listen
    /// socket or accept is started afterwards.
    /// </summary>
    private volatile bool m_fDestroying = false;
    /// <summary>
    /// True while a BeginAccept is outstanding; with the lock in AttemptToBeginAccept it keeps at
    /// most one accept pending, since accept completion and both disconnect paths try to re-arm.
    /// </summary>
    private volatile bool m_fAcceptPending = false;

    private ConcurrentDictionary<Guid, SocketConnection> m_ConnMap = new ConcurrentDictionary<Guid, SocketConnection>(); // active connections (synchronized access)
    private Socket m_listenSock = null;

    // ---------------------------------------------------------------------
    // public
    public ServerSocket(IServerSocketCallback cb_)
      : this(cb_, null) {
    }

    public ServerSocket(IServerSocketCallback cb_, ILogger log_) {
      m_cb = cb_;
      if (m_cb == null)
        throw new Exception("Callback object is null");

      m_log = log_;
      if (m_log == null)
        m_log = new Logger(this);
    }

    /// <summary>
    /// Disconnect(false) raises no OnSocketClosed but calls ResourceDisconnected, which removes the
    /// entry while skipping the re-accept because m_fDestroying is set; ConcurrentDictionary allows
    /// that removal during this enumeration.
    /// </summary>
    public void Destroy() {
      m_fDestroying = true;
      DestroyListenSocket();
      foreach (var conn in m_ConnMap.Values)
        conn.Disconnect(false);
      m_ConnMap.Clear();
    }

    /// <summary>
    /// Names this instance in logs by its hash code in hex, e.g. hash 255 gives "socket-FF".
    /// </summary>
    string IProvideLoggerContext.CallerName { get { return "socket-" + GetHashCode().ToString("X"); } }
    string IProvideLoggerContext.LogDirectory { get { return "ServerSocket"; } }
    LL IProvideLoggerContext.MaxLogLevel { get { return LL.Debug4; } }

    public void BindAndListen(ServerSocketParams socketParams_) {
      if (m_fDestroying)
        return;
      try {
        m_SocketParams = socketParams_;
        if (m_SocketParams.ConnectionLimit == 0) {
          m_log.Warning("Server will not accept connections, connection_limit = 0");
          return;
        }
        if (m_SocketParams.ConnectionLimit > 0)
          m_log.Info("Maximum connections allowed: " + m_SocketParams.ConnectionLimit.ToString());
        AttemptToBeginAccept();
      } catch (Exception exc_) {
        m_cb.OnSocketError(Guid.Empty, eTransportError.Exception, "[BindAndListen] " + exc_.Message);
      }
    }

    /// <summary>
    /// Runs when BeginAccept completes; clearing m_fAcceptPending first lets the
    /// AttemptToBeginAccept calls below arm the next accept.
    /// </summary>
    private void EndAsyncAccept(IAsyncResult ar_) {
      m_fAcceptPending = false;
      Socket acceptedSock = null;
      try {
          if (ar_ == null || m_listenSock == null)
            return;

        acceptedSock = m_listenSock.EndAccept(ar_);
        SocketConnection conn = new SocketConnection(this, m_cb, m_log, acceptedSock);
        if (m_SocketParams.UseTLS) {
          // A failed or skipped TLS handshake keeps the connection out of the map; only the accept
          // is re-armed.
          if (!conn.StartTls(m_SocketParams)) {
            AttemptToBeginAccept();
            return;
          }
        }

        m_log.Info("Accepted connection from '{0}:{1}' ...", conn.RemoteEndpoint.Address, conn.RemoteEndpoint.Port);
        m_ConnMap.TryAdd(conn.Uid, conn);
        // From here the connection owns the socket, so the catch below must not close it.
        acceptedSock = null;

        // notify the owner that a client has connected
        m_cb.OnClientConnected(conn.Uid);

        // begin reading data from the new connection
        conn.AsyncRead();

        // accept new connections
        AttemptToBeginAccept();
      } catch (Exception exc_) {
        // Closes the socket only when the failure came before the connection was registered.
        if (acceptedSock != null)
          acceptedSock.Close();
        m_cb.OnSocketError(Guid.Empty, eTransportError.Exception, "[EndAsyncAccept] " + exc_.Message);
        try {
          // The accept loop is re-armed even after a failure, with its own catch so a second
          // failure is also reported instead of escaping.
          AttemptToBeginAccept();
        } catch (Exception excAccept_) {
          m_cb.OnSocketError(Guid.Empty, eTransportError.Exception, "[EndAsyncAccept] " + excAccept_.Message);
        }
      }
    }

    public void AsyncWrite(Guid resourceUid_, Guid packetUid_, PacketBuffer data_) {
      try {
        SocketConnection conn = null;
        // An unknown Guid is reported as ResourceNotFound with Guid.Empty as the resource, not as
        // Exception.
        if (!m_ConnMap.TryGetValue(resourceUid_, out conn)) {
          m_cb.OnSocketError(Guid.Empty, eTransportError.ResourceNotFound, "[AsyncWrite] Invalid clientUid: " + resourceUid_.ToString());
          return;
        }
        conn.AsyncWrite(packetUid_, data_);
      } catch (Exception exc_) {
        m_cb.OnSocketError(resourceUid_, eTransportError.Exception, "[AsyncWrite] " + exc_.Message);
      }
    }

    public void DisconnectResource(Guid resourceUid_) {
      try {
        SocketConnection conn = null;
        // Removing the entry before Disconnect(true, true) matters: the server-initiated flag
        // stops the connection from calling ResourceDisconnected, which would no longer find it
        // and would report ResourceNotFound.
        if (!m_ConnMap.TryRemove(resourceUid_, out conn)) {
          m_cb.OnSocketError(Guid.Empty, eTransportError.ResourceNotFound, "[Disconnect] Invalid clientUid: " + resourceUid_.ToString());
          return;
        }
        conn.Disconnect(true, true);

        // accept a new connection if we fell below the connection limit
        if (m_SocketParams.ConnectionLimit > 0)
          AttemptToBeginAccept();
      } catch (Exception exc_) {
        m_cb.OnSocketError(resourceUid_, eTransportError.Exception, "[DisconnectResource] " + exc_.Message);
      }
    }

    /// <summary>
    /// Called by SocketConnection.Disconnect when a connection closes on its own side; it only
    /// drops the map entry, since the socket is already closed.
    /// </summary>
    public void ResourceDisconnected(Guid resourceUid_) {
      try {
        SocketConnection conn = null;
        if (!m_ConnMap.TryRemove(resourceUid_, out conn)) {
          m_cb.OnSocketError(Guid.Empty, eTransportError.ResourceNotFound, "[Disconnect] Invalid clientUid: " + resourceUid_.ToString());
          return;
        }

        // accept a new connection if we fell below the connection limit
        if (m_SocketParams.ConnectionLimit > 0)
          AttemptToBeginAccept();
      } catch (Exception exc_) {
        m_cb.OnSocketError(resourceUid_, eTransportError.Exception, "[ResourceDisconnected] " + exc_.Message);
      }
    }

    // ---------------------------------------------------------------------
    // private
    private void CreateListenSocket() {
      try {
        // Create a TCP/IP listen socket which
        // will listen on any available network interface
        m_listenSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        m_listenSock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        m_listenSock.Bind(new IPEndPoint(IPAddress.Any, m_SocketParams.PortNumber));
        m_log.Debug2("Bound to '{0}'", m_listenSock.LocalEndPoint);
        m_listenSock.Listen(0);
      } catch (Exception exc_) {
        DestroyListenSocket();
        m_cb.OnSocketError(Guid.Empty, eTransportError.Exception, "[CreateListenSocket] " + exc_.Message);
      }
    }

    private void DestroyListenSocket() {
      try {
        if (m_listenSock != null) {
          m_listenSock.LingerState = new LingerOption(true, 0);
          m_listenSock.Close();
          m_listenSock = null;
        }
      } catch (Exception exc_) {
        m_log.Debug2("listen socket close exception:" + exc_.Message);
      }
      m_listenSock = null;
    }

    private void AttemptToBeginAccept() {
      if (m_fDestroying)
        return;
      lock (m_SyncRoot) {
        if (m_fAcceptPending)
          return;
        if (m_listenSock == null)
          CreateListenSocket();
        // Example: limit 2 with two entries gives 2 < 2 false, so the listen socket is closed;
        // after one removal 1 < 2 holds and the socket is recreated and accepting again.
        if ((m_SocketParams.ConnectionLimit < 0) ||
            (m_ConnMap.Count < m_SocketParams.ConnectionLimit)) {
          m_fAcceptPending = true;
          try {
            m_listenSock.BeginAccept(new AsyncCallback(EndAsyncAccept), null);
          } catch {
            // Clearing the flag before rethrowing keeps one failed BeginAccept from blocking every
            // later attempt.
            m_fAcceptPending = false;
            throw;
          }
          m_log.Debug2("Ready to accept connections");
        } else {
          m_log.Info("Connection limit of " + m_SocketParams.ConnectionLimit + " reached");
          DestroyListenSocket();
        }
      }
    }
  }
}
