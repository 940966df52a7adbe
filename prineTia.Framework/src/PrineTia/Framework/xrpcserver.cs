/*
 * Hosts a local RPC endpoint named after its accept Guid and relays each incoming call to a
 * callback. The request bytes are deserialized into a wire message and passed to OnMessage, and
 * the returned message is serialized as the reply. The constructor creates the server and hooks
 * the handler, StartListening registers the endpoint and begins accepting calls, and Destroy stops
 * and disposes it.
 */
using System;
using prineTia.Framework.MsRpc;

namespace prineTia.Framework
{
    public class xRpcServer
    {
        private ILogger m_log;
        private IRpcServerCallback m_cb;
        RpcServerApi m_server;

        public xRpcServer(IRpcServerCallback cb_, ILogger log_, Guid acceptUid_)
        {
            m_cb = cb_;
            m_log = log_;
            m_server = new RpcServerApi(acceptUid_, 100, int.MaxValue, true);
            m_server.OnExecute += new RpcServerApi.RpcExecuteHandler(RpcServerApi_OnExecute);
        }


        public Guid AcceptUid
        {
            get { return m_server.IID; }
        }


        public void Destroy()
        {
            if (m_server == null)
                return;

            m_server.StopListening();
            m_server.Dispose();
        }


        public void StartListening()
        {
            if (m_server == null)
                return;

            // The braced Guid string is the endpoint name that xRpcClient.Connect builds from the
            // same Guid.
            m_server.AddProtocol(RpcProtseq.ncalrpc, AcceptUid.ToString("B"), 100);
            m_server.AddAuthentication(RpcAuthentication.RPC_C_AUTHN_NONE);
            m_server.StartListening();
        }


        public void StopListening()
        {
            if (m_server == null)
                return;

            m_server.StopListening();
        }

        private byte[] RpcServerApi_OnExecute(IRpcClientInfo client_, byte[] data_)
        {
            // With no callback the caller gets an empty array instead of a serialized message.
            if (m_cb == null)
                return new byte[0];

            m_log.BinaryDump("RpcServer received: ", data_, data_.Length);
            // As in the client, byte 0 is the message type and the payload is read from offset 5.
            xWireMessageBase xwmRx = xWireMessageBase.Deserialize((kvMessageType)data_[0], new PacketBuffer(data_, 5, false));
            xWireMessageBase xwmTx = m_cb.OnMessage(xwmRx);
            byte[] txData = xwmTx.Serialize();
            m_log.BinaryDump("RpcServer sent: ", txData, txData.Length);
            return txData;
        }
    }
}
