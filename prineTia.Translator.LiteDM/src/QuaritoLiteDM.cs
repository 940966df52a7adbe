using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using prineTia.Framework;
using System.Runtime.CompilerServices;

namespace prineTia.Translator.LiteDM
{
    // Host-side Plugin instance for Translator
    public class QuaritoLiteDM : xTranslatorBase, IHl7CallBack
    {
        SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();

        // Message passing members
        Guid m_ResourceUid = Guid.Empty;    // unique ID provided by our Comm Resource Provider

        xHL7Impl m_HL7Impl = new xHL7Impl();

        // Messages that have been fully assembled and routed to dataserver
        DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        // Threads
        ThreadProcImpl m_ThreadToDevice;

        // Outbound 
        xWireMessageRouter m_router = new xWireMessageRouter();

        public QuaritoLiteDM(xModule module_, xParamDictionary params_, IPluginActivator activator_)
   : base(module_, params_, activator_)
        {
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
        }

        protected override void InitializeTranslator()
        {
            m_HL7Impl.Initialize(this, this, "yyyyMMddHHmmss");
            m_router.Initialise(this, m_module);
            // The connector reports each packet it has written; that ends the message in progress.
            OnPacketSent += (packetUid_) => OnHL7MessageSent(null);


            m_RoutedMsgBuffer.ReadFromDisk();
            // Fill device queue with pending messages
            if (m_params["download_type"].ToString() != "QueryBased")
            {
                var pendingorders = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                foreach (var order in pendingorders)
                {
                    m_DeviceMsgQue.Add(order);
                }
            }

            // No message is in progress at start up
            vmMsg.Value = null;
            // Threads
            m_ThreadToDevice = ThreadProcImpl.CreateThread("AccessOut-" + ModuleName, ToDeviceQueProc);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.DISCONNECTING;

                if(m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit();
                }

                m_HL7Impl.Destroy();
            }
            finally
            {
                LinkState = eLinkState.DISCONNECTED;
            }
        }

        // Tranlator pipe line establishment
        void ConnectToResource()
        {
            LinkState = eLinkState.CONNECTING;

            // we are not always immeadiatley connected
            // Manager processes messages to open and manage resource.
            // Resource will accept a pipeline connection request once opened
            // Do not be confused by the name 
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");

            m_ResourceUid = xm_.ResourceUid;

            // Move into full connected state.  We are linked up
            LinkState = eLinkState.LINKED;
        }
        /// <summary>
        /// The communication resource has been closed; we are no longer linked.
        /// </summary>
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");

            m_ResourceUid = Guid.Empty;

            LinkState = eLinkState.DISCONNECTED;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            m_HL7Impl.HandelNewData(xm_.Data);
        }

        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError xme = xm_ as xmTransportError;
                switch (xme.TransportError)
                {
                    case eTransportError.CLOSED:
                        LinkState = eLinkState.DISCONNECTED;
                        ConnectToResource();
                        break;
                    case eTransportError.FAIL:
                        LinkState = eLinkState.DISCONNECTED;
                        if (vmMsg.Value != null)
                            this.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.fail,
                                "LiteDM disconnected preventing an upload or order " + xme.Message);
                        vmMsg.Value = null;
                        break;
                    case eTransportError.TIMEOUT :
                        LinkState = eLinkState.DISCONNECTED;
                        break;
                }
            }
            else
            {
                this.PostToParent(xm_);
            }
        }
        /// <summary>
        /// Interface for HL7 callback.  It is the symetrical reply to xmResourceInit message.
        /// IE it tells us the UID of our comm resource pipe line so we can communicate to it.
        /// </summary>
        public Guid ProvideResourceUid()
        {
            return m_ResourceUid;
        }
        /// <summary>
        /// Will Only handle ORU messages as results
        /// </summary>
        /// <param name="Storage"></param>
        public void OnHl7MessageReceived(xHL7Storage Storage)
        {
            string sn = Storage.Header.f09_MessageType.Substring(0, 3).ToUpper();

            switch (sn)
            {
                case "ORU":
                    sendAck(Storage);
                    postAstmMessage(xLate(Storage));
                    break;
                default:
                    m_log.Info(Storage.Header.f09_MessageType.Substring(0, 3).ToUpper() + " Message Not Supported");
                    break;
            }
        }
        /// <summary>
        /// HL7 sends this message when the specified message is sent out successfully.
        /// </summary>
        /// <param name="storage_"></param>
        public void OnHL7MessageSent(xHL7Storage storage_)
        {
            this.OnMessageComplete(true, "Successfully Downloaded");
        }
        /// <summary>
        /// HL7 sends this message when the specified message is not sent out successfully.
        /// </summary>
        /// <param name="storage_"></param>
        public void OnHl7MessageFail(xHL7Storage storage_)
        {
        }
        /// <summary>
        /// HL7 sends this message when no ack is received within the time out.
        /// </summary>
        public void OnAckTimeout()
        {
        }
        /// <summary>
        /// Reports the status of the message in progress and removes it from the queues.
        /// </summary>
        /// <param name="pass_"></param>
        /// <param name="statusmsg_"></param>
        /// <param name="fClear"></param>
        public void OnMessageComplete(bool pass_, string statusmsg_ = "Successfully sent", bool fClear = false)
        {
            if (vmMsg.Value == null) return;

            if (pass_)
                SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.complete, statusmsg_);
            else
                SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.fail, statusmsg_);

            var rbMatches = m_RoutedMsgBuffer.Find(le => le.MessageUid == vmMsg.Value.MessageUid);
            if (rbMatches.Count > 0) m_RoutedMsgBuffer.Remove(rbMatches[0]);

            var dmMatches = m_DeviceMsgQue.Find(le => le.MessageUid == vmMsg.Value.MessageUid);
            if (dmMatches.Count > 0) m_DeviceMsgQue.Remove(dmMatches[0]);

            vmMsg.Value = null;
        }
        
        /// <summary>
        /// Post a message to router
        /// </summary>
        private void postAstmMessage(xAstmStorage Storage)
        {
            // Serialize the data buffer into a wire message
            PacketBuffer pb = new PacketBuffer();Storage.Serialize(pb);
            

            // Fill out wire message header data
            xwmResults wmresults = new xwmResults();
            wmresults.SendingEntityUidType = kvKey.module;
            wmresults.SendingEntityUid = ConfigDb.Instance.EngineUid;
            wmresults.RecipientEntityUidType = kvKey.root;
            wmresults.RecipientEntityUid = Guid.Empty;
            wmresults.SourceDeviceUid = this.ModuleUid;

            // message specific
            wmresults.BlobType = kvKey.@byte;
            wmresults.BinaryBlob = pb.GetRangeCopy(0, pb.Length);

            // wrap message for postToRouter as none will be posted from receiveRouted(because this is an out going message)
            xmRoutedWireMessage toPostToRouter = new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, wmresults);


            // pass message to our Parent
            PostToParent(toPostToRouter);
            

            // Post the message thru message router
            m_router.RouteMessage(wmresults);
        }

        /// <summary>
        /// Post a message to router
        /// </summary>
        private void postMessage(xHL7Storage Storage)
        {
            // Serialize the data buffer into a wire message
            PacketBuffer pb = new PacketBuffer();
            Storage.Serialize(pb);


            // Fill out wire message header data
            xwmOrder wm = new xwmOrder();
            wm.SendingEntityUidType = kvKey.module;
            wm.SendingEntityUid = ConfigDb.Instance.EngineUid;
            wm.RecipientEntityUidType = kvKey.root;
            wm.RecipientEntityUid = Guid.Empty;
            wm.SourceDeviceUid = this.ModuleUid;

            // message specific
            wm.BlobType = kvKey.@byte;
            wm.BinaryBlob = pb.GetRangeCopy(0, pb.Length);

            // wrap message for postToRouter as none will be posted from receiveRouted(because this is an out going message)
            if(ConfigDb.Instance.QuaritoDataServerUid != Guid.Empty)
            {
                xmRoutedWireMessage toPostToRouter = new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, wm);
                // pass message to our Parent
                PostToParent(toPostToRouter);
            }
        }

        /// <summary>
        /// Send an ACK
        /// </summary>
        /// <param name="Storage"></param>
        private void sendAck(xHL7Storage Storage)
        {
            if (m_params.ParamBool("send_ack", "true") == true)
            {
                xHL7Storage ack = Storage.Clone();
                ack.Header = Storage.Header.Clone(ack);
                ack.Header.f09_MessageType = "ACK^";
                var msa = new xHL7MSA(ack)
                {
                    f01_AcknowledgementCode = "AA",
                    f02_MessageControlId = Storage.Header.f10_MessageControlId,
                };
                ack.Header.MSA_Segment = msa;
                xParamDictionary parm = new xParamDictionary();
                parm.Add("ack_toinfile", "True");
                m_HL7Impl.SendMessageToDevice(ack,parm,true);
            }
        }

        private xAstmStorage xLate(xHL7Storage storage_)
        {
            foreach (var p in storage_.Header.Patients)
            {
                foreach (var orc in p.ORC)
                {
                    orc.f03_FillerOrderNumber = String.Empty;
                    foreach (var obr in orc.OBR)
                    {
                        obr.f03_FillerOrderNumber = String.Empty;
                    }
                }
            }
            xHL7Conversions transltr = new xHL7Conversions();
            var results = transltr.HL7ToAstm(storage_, null, null);
            return results;
        }

        /// <summary>
        /// Dispatch an incoming message to the matching handler
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            this.HandleMessage((dynamic)xm_);
        }
        /// <summary>
        /// if you want anything to start fire here
        /// </summary>
        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }
        /// <summary>
        /// When a request for device information is recieved translator
        /// should post a response to parent.
        /// </summary>
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable reply = new xmDeviceInfoAvailable(ModuleUid);
            reply.DevInfo = new DeviceInfo 
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.translator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };
            PostToParent(reply);
        }
        /// <summary>
        /// When we recieve a routed packet we place the the packet in the message buffer
        /// where the messages are sent to the equipmanet as they arrive.
        /// </summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder worder = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb = new PacketBuffer(worder.BinaryBlob);
                xAstmStorage storage = new xAstmStorage();
                if (storage.Deserialize(pb) == false)
                {
                    m_log.Error("Unable to deserilize ASTM from " + worder.GetType()?.ToString() + ", " + worder.MessageUid.ToString());
                    return;
                }

                var queueEntry = new xAstmQueueEntry
                {
                    ContainerXwmType = worder.GetType().AssemblyQualifiedName,
                    MessageUid = worder.MessageUid,
                    Storage = storage
                };
                switch (m_params["download_type"])
                {
                    case "Manual":
                        m_RoutedMsgBuffer.Add(queueEntry);
                        m_DeviceMsgQue.Add(queueEntry);
                        break;
                    case "UploadOnly":
                        m_log.Debug("Order received for an Upload Only Instrument");
                        break;
                    case "Auto":
                        m_RoutedMsgBuffer.Add(queueEntry);
                        m_DeviceMsgQue.Add(queueEntry);
                        break;
                    case "QueryBased":
                        m_RoutedMsgBuffer.Add(queueEntry);
                        break;
                }
            }
        }

        /// <summary>
        /// Convert the next queued order to HL7 and send it to the device
        /// </summary>
        private void ProcessDeviceQue()
        {
            var entry = m_DeviceMsgQue.Peek();

            if (entry == null) return;

            vmMsg.Value = entry;

            xHL7Conversions con = new xHL7Conversions();
            var storage = con.AstmToHl7(entry.Storage, m_params, m_module);
 


            storage.Header.f04_SendingFacility = new xHL7DH(storage);
            storage.Header.f05_ReceivingApplication = new xHL7DH(storage);
            storage.Header.f06_ReceivingFacility = new xHL7DH(storage);
            storage.Header.f07_Timestamp = DateTime.MinValue;
            storage.Header.f09_MessageType = string.Empty;
            storage.Header.f10_MessageControlId = string.Empty;
            storage.Header.f11_ProcessingId = string.Empty;
            storage.Header.f12_VersionId = string.Empty;
            storage.Header.f15_AcceptAckType = string.Empty;
            storage.Header.f16_ApplicationAckType = string.Empty;
            storage.Header.Patients[0].PV1 = null;

            foreach (var orc in storage.Header.Patients[0].ORC)
            {
                foreach (var obr in orc.OBR)
                {
                    var cleanObr = new xHL7ObservationRequest(storage)
                    {
                        f01_SequenceNr = obr.f01_SequenceNr,
                        f02_PlacerOrderNumber = obr.f02_PlacerOrderNumber,
                        f03_FillerOrderNumber = obr.f03_FillerOrderNumber,
                        f04_TestId = new xHL7TestInfo(storage) { c01_TestId = string.Empty, c02_TestName = obr.f04_TestId.c01_TestId },
                        f07_CollectedTimeStamp = obr.f07_CollectedTimeStamp,
                        f16_OrderingProvider = new xHL7PhysicianInfo(storage) { c01_ID = obr.f16_OrderingProvider.c01_ID, c02_LastName = obr.f16_OrderingProvider.c02_LastName, c03_FirstName = obr.f16_OrderingProvider.c03_FirstName }
                    };
                    storage.Header.Patients[0].OBR.Add(cleanObr);
                }
            }
            storage.Header.Patients[0].ORC.Clear();
            m_HL7Impl.SendMessageToDevice(storage,m_params.ParamBool("fileout_vtfs","False"));
        }

        /// <summary>
        /// Sends queued orders to the device while linked and no message is in progress
        /// </summary>
        /// <param name="exitEvent_"></param>
        private void ToDeviceQueProc(System.Threading.ManualResetEvent exitEvent_)
        {
            for (; ; )
            {
                if (exitEvent_.WaitOne(1000)) { break; }

                if(LinkState == eLinkState.LINKED)
                {
                    if(m_DeviceMsgQue.isEmpty == false)
                    {
                        if(vmMsg.Value == null) ProcessDeviceQue();
                    }
                }
            }
        }
    }
}
