/*
 * Translates between an instrument that speaks ASTM 1381 over a connector resource and the parent
 * engine. Routed xwmOrder messages are deserialized, kept in a disk-backed buffer and, depending
 * on the "download_type" parameter, queued for the device. A background thread takes the head of
 * that queue while the link is online and nothing is in flight, recording the entry in vmMsg until
 * the ASTM layer reports it sent or failed. Data from the instrument is either a query, answered
 * from the buffer, or results, which are rewritten and posted to the data server. ReceiveMessage
 * dispatches each incoming message by its runtime type to a HandleMessage overload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.Excell22
{
    public class QuaritoExcell22 : xTranslatorBase, IAstm1381Callback
    {
        /// <summary>
        /// Persistent store of routed orders, saved as "&lt;ModuleName&gt;-queue.db" under the
        /// database directory. An entry leaves it only when the device accepts the message in
        /// OnAstmMessageSent, so failed or unsent orders survive a restart.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        private xAstm1381Impl         m_AstmImpl        = new xAstm1381Impl();
        /// <summary>
        /// Entries waiting to go to the device. The sender peeks at the head without removing it,
        /// and the entry is removed only in the sent or failed callback.
        /// </summary>
        private SyncList<xAstmQueueEntry> m_DeviceMsgQue    = new SyncList<xAstmQueueEntry>();
        /// <summary>
        /// The entry currently handed to the ASTM layer. A null value means nothing is in flight,
        /// and the sender thread waits for that before it takes the next entry.
        /// </summary>
        private VarMutex<xAstmQueueEntry> vmMsg             = new VarMutex<xAstmQueueEntry>();
        private ThreadProcImpl            m_ThreadToDevice;
        /// <summary>
        /// Guid.Empty until the connector reports an open resource, and again after it closes.
        /// </summary>
        private Guid                  m_ResourceUid     = Guid.Empty;
        

        /// <summary>
        /// Reports completion for the in-flight entry, then drops it from both the disk buffer and
        /// the device queue. Clearing vmMsg last lets the sender thread move on to the next entry.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            SendStatusMessage(vmMsg.Value.MessageUid,
                kvStatusCode.qkScComplete,
                "Download Complete",
                0);
            m_RoutedMsgBuffer.Remove(vmMsg.Value);
            m_DeviceMsgQue.Remove(vmMsg.Value);
            vmMsg.Value = null;
        }

        /// <summary>
        /// A NAK removes the entry from the device queue only, so it stays in the disk buffer. In
        /// Auto mode it is queued again at the next initialization.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            SendStatusMessage(vmMsg.Value.MessageUid,
                kvStatusCode.qkScError,
                "Instrument Nak'ed message");
            m_DeviceMsgQue.Remove(vmMsg.Value);
            vmMsg.Value = null;
        }

        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            // If the header carries any query, the message is treated as a request for orders.
            // Only the first query is used.
            xAstmQuery query = storage_.Header.Queries.FirstOrDefault();
            if (query != null)
            {
                // then its a query, respond with the samples in the buffer
                m_log.Debug("Processing Query from Instrument");
                // Builds an entry for the queried specimen id from the routed buffer. A null
                // result queues nothing.
                xAstmQueueEntry entry = xAstmUtil.makeQueue(query.f03_StartingRangeId.c02_SpecimenId, m_RoutedMsgBuffer);
                if (null != entry)
                {
                    m_DeviceMsgQue.Add(entry);
                }
            }
            else
            {
                // A control sample is recognised by the first patient's last name "Control". Its
                // suffix is the upper-cased first letter of the first name, so a first name of
                // "low" gives "L".
                string suffix = string.Empty;
                if (storage_.Header.Patients[0].f06_Patient.c01_LastName == "Control")
                {
                    suffix = storage_.Header.Patients[0].f06_Patient.c02_FirstName.Substring(0, 1).ToUpper();

                }

                foreach (xAstmPatient patient in storage_.Header.Patients)
                {
                    foreach (xAstmOrder astmOrder in patient.Orders)
                    {
                        // For controls, the lab id becomes the original specimen id plus the
                        // suffix, so "12345" gives "12345L". L, N and H map to patient types 10,
                        // 11 and 12, and any other letter maps to 00. The specimen id is then
                        // replaced by a MMddHHmmss timestamp plus the suffix, so 14:05:09 on 2
                        // March gives "0302140509L".
                        if (suffix != string.Empty)
                        {
                            string sid = astmOrder.f03_SpecimenIds[0];
                            sid += suffix;
                            patient.f04_LabId = sid;
                            switch (suffix) {
                                case "L": {
                                        patient.f36x_PatientType = "10";
                                    }
                                    break;
                                case "N": {
                                        patient.f36x_PatientType = "11";
                                    }
                                    break;
                                case "H": {
                                        patient.f36x_PatientType = "12";
                                    }
                                    break;

                                default: {
                                        patient.f36x_PatientType = "00";
                                    }
                                    break;
                                }
                            astmOrder.f03_SpecimenIds[0] = DateTime.Now.ToString("MMddHHmmss") + suffix;

                        }
                        int sidSetting = 0;
                        // "sid_from_patient" (default 0) chooses which field replaces the specimen
                        // id. A value of 3 uses the practice id, 4 the lab id (for controls, the
                        // one just built), and 6 the last name. Any other value leaves the
                        // specimen ids unchanged.
                        sidSetting = m_params.ParamInt("sid_from_patient", "0");
                        switch (sidSetting)
                        {
                            case 3:
                                {
                                    astmOrder.f03_SpecimenIds.Clear();
                                    astmOrder.f03_SpecimenIds.Add(patient.f03_PracticeId);
                                }
                                break;
                            case 4:
                                {
                                    astmOrder.f03_SpecimenIds.Clear();
                                    astmOrder.f03_SpecimenIds.Add(patient.f04_LabId);
                                }
                                break;
                            case 6:
                                {
                                    astmOrder.f03_SpecimenIds.Clear();
                                    astmOrder.f03_SpecimenIds.Add(patient.f06_Patient.c01_LastName);
                                }
                                break;
                            default:
                                break;
                        }
                        // The body does not depend on the result, so any order with at least one
                        // result ends up with a single CBC test id. An order without results keeps
                        // its test ids.
                        foreach (xAstmResult result in astmOrder.Results)
                        {
                            astmOrder.f05_TestIds.Clear();
                            astmOrder.f05_TestIds.Add(new xAstmTestInfo(storage_) { c04_TestCode = "CBC" });
                        }
                        astmOrder.f16_SpecimenDescriptor.c01_SpecimenType = "BLD";

                    }

                    
                }
                // The storage is serialized into the buffer, and only the written length is copied
                // as the blob. The result is addressed to the data server with no specific
                // recipient.
                PacketBuffer pb = new PacketBuffer();

                xwmResults msg = new xwmResults
                {
                    MessageUid = Guid.NewGuid(),
                    SendingEntityUidType = kvKey.qkCiEngine,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.qkUnknown,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = ModuleUid,

                    BlobType = kvKey.qkASTM_1381_00,
                    BinaryBlob = storage_.Serialize(pb).GetRangeCopy(0, pb.Length),
                };

                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, msg));

            }
        
        }

        ILogger IAstm1381Callback.ProvideLogger()
        {
            return m_log;
        }

        string IAstm1381Callback.ProvideModuleName()
        {
            return ModuleName;
        }

        /// <summary>
        /// Control characters and framed packets both go to the resource recorded when the
        /// connector reported it open.
        /// </summary>
        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            WriteDataToConnector(m_ResourceUid, val_);
        }

        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }

        public QuaritoExcell22(xModule module_, xParamDictionary params_, IPluginActivator activator_) 
            : base(module_, params_,  activator_)
        {
            // The queue file name is derived from the module name, so each translator instance
            // keeps its own buffer.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName+ "-queue.db"));
        }

        /// <summary>
        /// Opening is asynchronous. The outcome arrives later as xmResourceOpen or as a transport
        /// error.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.qLsConnecting;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        #region IMessageQueHandler
        /// <summary>
        /// Going online is what allows the sender thread to start sending. The ASTM link is opened
        /// at the same time.
        /// </summary>
        private void HandleMessage(xmResourceOpen        xm_)
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.qLsOnline;
            m_AstmImpl.AstmLinkState = eAstmLinkState.qLsOpen;
        }

        private void HandleMessage(xmResourceClosed      xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
        }

        private void HandleMessage(xmDataAvailable       xm_)
        {
            m_AstmImpl.HandleNewData(xm_.Data);
        }

        /// <summary>
        /// Transport errors are handled here, and every other error goes to the parent. A lost
        /// connection marks the link offline and reconnects at once. An unable-to-open error marks
        /// it offline and, if a message was in flight, reports an error and clears vmMsg. The entry
        /// is still at the head of the device queue, so it is sent again once the link is back
        /// online.
        /// </summary>
        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                var xme = xm_ as xmTransportError;
                switch (xme.TransportError)
                {
                    case eTransportError.qTeLostConnection:
                        {
                            LinkState = eLinkState.qLsOffline;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.qLsClosed;
                            ConnectToResource();
                        }
                        break;

                    case eTransportError.qTeUnableToOpen:
                        {
                            LinkState = eLinkState.qLsOffline;
                            m_AstmImpl.AstmLinkState = eAstmLinkState.qLsClosed;
                            if (vmMsg.Value != null)
                            {
                                SendStatusMessage(vmMsg.Value.MessageUid,
                                    kvStatusCode.qkScError,
                                    "Access II disconnected preventing an upload or order " + xme.Message + " prineTia will attempt to reconnect and send this message");
                                vmMsg.Value = null;
                                break;
                            }
                        }
                        break;

                    default:
                        break;
                }
             }
            else
            {

                PostToParent(xm_);
            }
        }

        /// <summary>
        /// The dynamic cast makes overload resolution happen at run time against the message's
        /// actual type. A type with no matching overload throws a RuntimeBinderException.
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }
        #endregion

        /// <summary>
        /// The buffer is read from disk before anything searches it. In Auto mode, persisted orders
        /// are queued again so orders unsent before shutdown are retried. The other modes leave
        /// them only in the buffer. The sender thread is created last, after the queue is filled
        /// and vmMsg is cleared.
        /// </summary>
        protected override void InitializeTranslator()
        {
            m_RoutedMsgBuffer.ReadFromDisk();
            m_AstmImpl.Initialize(this);
            string strDownloadType = m_params["download_type"];
            switch (strDownloadType)
            {
                case "Auto":
                    {
                        var entries = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                        foreach (var entry in entries)
                        {
                            m_DeviceMsgQue.Add(entry);
                        }
                    }
                    break;

                case "Manual":
                    {
                        
                    }
                    break;

                case "UploadOnly":
                    {
                        
                    }
                    break;

                case "QueryBased":
                    {
                        
                    }
                    break;
                default:
                    break;
            }


            vmMsg.Value = null;
            m_ThreadToDevice = ThreadProcImpl.CreateThread("AccessOut-" + this.ModuleName, ToDeviceQueProc);
        }

        /// <summary>
        /// Setting the destroying state first stops the sender from starting new sends, because it
        /// only sends while online. The thread is stopped and joined before the ASTM layer is
        /// destroyed. The finally block leaves the link offline even if a step throws.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.qLsDestroying;
                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit();
                }

                m_AstmImpl.Destroy();
            }
            finally
            {
                LinkState = eLinkState.qLsOffline;
            }
        }

        /// <summary>
        /// The run message triggers the first connection attempt.
        /// </summary>
        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
            xm.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.qDtTranslator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };
            PostToParent(xm);
        }

        /// <summary>
        /// Only orders are handled, and other wire messages are ignored. An order whose ASTM cannot
        /// be deserialized is logged and dropped.
        /// </summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if(xm_.xwmMessage is xwmOrder)
            {
                var xwm = xm_.xwmMessage as xwmOrder;
                var pb = new PacketBuffer(xwm.BinaryBlob, false);
                xAstmStorage astm = new xAstmStorage();
                if (false == astm.Deserialize(pb, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + xwm.GetType() + ", " + xwm.MessageUid);
                    return;
                }

                xAstmQueueEntry entry = new xAstmQueueEntry()
                {
                    ContainerXwmType = xwm.GetType().AssemblyQualifiedName,
                    MessageUid = xwm.MessageUid,
                    Storage = astm
                };

                // Auto and Manual both persist the order and queue it. UploadOnly rejects it with
                // an error status. QueryBased only persists it, so it goes out when the instrument
                // queries for it. Any other setting discards it.
                string strDownloadType = m_params["download_type"];
                switch (strDownloadType)
                {
                    case "Auto":
                        {
                            m_RoutedMsgBuffer.Add(entry);
                            m_DeviceMsgQue.Add(entry);
                        }
                        break;

                    case "Manual":
                        {
                            m_RoutedMsgBuffer.Add(entry);
                            m_DeviceMsgQue.Add(entry);
                        }
                        break;

                    case "UploadOnly":
                        {
                            SendStatusMessage(entry.MessageUid,
                                kvStatusCode.qkScError,
                                "Excell does not accept Downloaded Orders");
                        }
                        break;

                    case "QueryBased":
                        {
                            m_RoutedMsgBuffer.Add(entry);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Takes the head without removing it and marks it in flight before editing it. For orders,
        /// it clears physician ids, priorities, action code, specimen type and record type, and
        /// keeps one test id set to CBC, reusing the first existing one if there is one. The edited
        /// storage is then handed to the ASTM layer.
        /// </summary>
        private void ProcessDeviceQue()
        {
            xAstmQueueEntry entry = m_DeviceMsgQue.Peek();
            if(null == entry) { return; }
            vmMsg.Value = entry;
            if (entry.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
            {
                foreach (xAstmPatient patient in entry.Storage.Header.Patients)
                {
                    foreach (xAstmPhysicianInfo phyc in patient.f14_Physicians)
                    {
                        phyc.c01_ID = string.Empty;
                    }
                    foreach (xAstmOrder order in patient.Orders)
                    {
                        xAstmTestInfo info = order.f05_TestIds.FirstOrDefault() ?? new xAstmTestInfo(entry.Storage);
                        info.c04_TestCode = "CBC";
                        order.f05_TestIds.Clear();
                        order.f05_TestIds.Add(info);
                        order.f06_Priorities.Clear();
                        order.f12_ActionCode = "";
                        order.f16_SpecimenDescriptor.c01_SpecimenType = "";
                        order.f26_RecordType = "";
                    }
                }
                m_AstmImpl.QueMessageToDevice(entry.Storage);

            }
        }

        /// <summary>
        /// Polls once a second. WaitOne returns true when the exit event is signalled, which ends
        /// the loop. A send starts only when the link is online, the queue has entries and nothing
        /// is in flight.
        /// </summary>
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                if (exitEvent_.WaitOne(1000))
                {
                    break;
                }

                if (LinkState == eLinkState.qLsOnline)
                {
                    if (!m_DeviceMsgQue.isEmpty)
                    {
                        if (null == vmMsg.Value)
                        {
                            ProcessDeviceQue();
                        }
                    }
                }
            }
        }
    }
}
