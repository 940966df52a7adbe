/*
 * Declares the contract between the listening socket and its owner: IServerSocket carries commands
 * in by resource Guid, and IServerSocketCallback carries connection, data, send-completion and
 * error events back out, keyed by the same Guid.
 */
using System;
using prineTia.Framework;
using prineTia.Framework.Connector;

namespace prineTia.Connector.ServerSocket {
  public interface IServerSocket {
    void BindAndListen(ServerSocketParams socketParams);
    void AsyncWrite(Guid resourceUid, Guid packetUid, PacketBuffer data);
    void ResourceDisconnected(Guid resourceUid);
    void DisconnectResource(Guid resourceUid);
    void Destroy();
  }

  public interface IServerSocketCallback {
    void OnSocketError(Guid resourceUid, eTransportError error, string message);
    void OnClientConnected(Guid resourceUid);
    void OnSocketClosed(Guid resourceUid);
    void OnDataReceived(Guid resourceUid, byte[] data, int length);
    void OnPacketSent(Guid resourceUid, Guid packetUid); 
  }
}
