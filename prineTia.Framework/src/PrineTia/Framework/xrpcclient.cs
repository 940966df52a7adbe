/*
 * Sends serialized wire messages over local RPC to a server identified by a Guid and turns each
 * reply back into a message. Connect must run before CallServer, and until it does CallServer
 * returns null. Any exception raised during a call is logged and also yields null.
 */
using prineTia.Framework.MsRpc;
using System;

namespace prineTia.Framework
{
    public class xRpcClient
    {
        private ILogger m_log;
        RpcClientApi m_client;

        public xRpcClient(ILogger log_)
        {
            m_log = log_;
        }

        public void Destroy()
        {
            if (m_client == null)
                return;

            m_client.Dispose();
        }

        public void Connect(Guid remoteUid_)
        {
            // The endpoint name is the Guid in braced "B" form, the same string xRpcServer
            // registers in StartListening.
            m_client = new RpcClientApi(remoteUid_, RpcProtseq.ncalrpc, null, remoteUid_.ToString("B"));
        }


        public xWireMessageBase CallServer(xWireMessageBase xwm_)
        {
            if (m_client == null)
                return null;

            try
            {
                byte[] tx = xwm_.Serialize();
                m_log.BinaryDump("RpcClient sent: ", tx, tx.Length);
                byte[] rx = m_client.Execute(tx);
                m_log.BinaryDump("RpcClient received: ", rx, rx.Length);
                // Byte 0 holds the message type and bytes 1–4 an Int32 header field, so
                // deserialization starts at offset 5.
                xWireMessageBase xwm = xWireMessageBase.Deserialize((kvMessageType)rx[0], new PacketBuffer(rx, 5, false));
                return xwm;
            }
            catch (prineTia.Framework.MsRpc.RpcException ex)
            {
                m_log.Error("RPC Exception: " + ex.Message + " (" + ex.RpcError.ToString() + ")\n" + ex.StackTrace);
                return null;
            }
            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.Message + "\n" + ex.StackTrace + "\n");
                return null;
            }
        }
    }
}
