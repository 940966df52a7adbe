/*
 * Lets a process serve and make local RPC calls whose payloads are serialized wire messages. The
 * server listens on an ncalrpc endpoint named after its accept Guid, parses each request, hands it
 * to the callback and returns the callback's reply serialized. CallServer keeps one RpcClientApi
 * per remote Guid for reuse, and Destroy disposes all of them before disposing the server. Each
 * byte array sent or received is dumped when a logger is given.
 */
using System;

// This file contains RPC client and server definitions
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework.MsRpc;
using System.Diagnostics;

namespace prineTia.Framework
{
    public class xRpcApi : RpcServerApi
    {
        private ILogger m_log = null;
        private IRpcServerCallback m_cb = null;
        private Dictionary<Guid, RpcClientApi> m_clients;

        #region construction
        public xRpcApi(IRpcServerCallback cb_, ILogger log_, Guid acceptUid_) : base(acceptUid_, 100, int.MaxValue, true)            
        {
            m_cb = cb_;
            m_log = log_;
            m_clients = new Dictionary<Guid, MsRpc.RpcClientApi>();
            // Guid.ToString("B") gives the braced form, and CallServer names its client endpoint
            // the same way, so a peer reaches this server by passing this AcceptUid.
            AddProtocol(RpcProtseq.ncalrpc, AcceptUid.ToString("B"), 100);
            AddAuthentication(RpcAuthentication.RPC_C_AUTHN_NONE);
        }
        public xRpcApi(IRpcServerCallback cb_, Guid acceptUid_) : this(cb_, null, acceptUid_)  { }
        #endregion

        public Guid AcceptUid { get { return IID; } }

        public void Destroy()
        {
            m_clients.All((itm) => { itm.Value.Dispose(); return true; });
            Dispose();
        }
        public xWireMessageBase CallServer(Guid remoteUid_, xWireMessageBase xwm_)
        {
            // A client is created on the first call for each remote Guid and cached for later
            // calls.
            if (!m_clients.TryGetValue(remoteUid_, out RpcClientApi rca))
            {
                rca = new RpcClientApi(remoteUid_, RpcProtseq.ncalrpc, null, remoteUid_.ToString("B"));
                m_clients.Add(remoteUid_, rca);
            }

            byte[] ab;
            try
            {
                ab = xwm_.Serialize();

                m_log?.BinaryDump("RpcClient sent: ", ab, ab.Length);

                byte[] abResp = rca.Execute(ab);

                m_log?.BinaryDump("RpcClient received: ", abResp, abResp.Length);

                // The reply's first byte is taken as the message type, and parsing starts at
                // offset 5.
                return xWireMessageBase.Deserialize((kvMessageType)abResp[0], new PacketBuffer(abResp, 5, false));
            }
            catch (RpcException rex)
            {
                // Without a logger both catch blocks rethrow; with one they log the error and the
                // method returns null.
                if (m_log == null)
                    throw;
                m_log?.Error("RPC Exception: " + rex.Message + " (" + rex.RpcError.ToString() + ")\n" + rex.StackTrace);
            }
            catch (Exception ex)
            {
                if (m_log == null)
                    throw;
                m_log.Error("Exception: " + ex.Message + "\n" + ex.StackTrace + "\n");
            }
            return null;
        }
        protected override byte[] Execute(IRpcClientInfo client_, byte[] data_)
        {
            // Without a callback, each request is answered with an empty byte array and is never
            // parsed.
            if (m_cb == null)
                return new byte[0];

            m_log?.BinaryDump("RpcServer received: ", data_, data_.Length);

            xWireMessageBase req = xWireMessageBase.Deserialize((kvMessageType)data_[0], new PacketBuffer(data_, 5, false));
            // The callback's reply is serialized directly, so the callback must not return null.
            xWireMessageBase resp = m_cb.OnMessage(req);

            byte[] res = resp.Serialize();

            m_log?.BinaryDump("RpcServer sent: ", res, res.Length);

            return res;
        }

    }
}
