/*
 * Connects an ASTM instrument, reached over a TCP resource through the xAstm1381Impl link layer,
 * with the engine. Routed orders are adjusted, kept in a disk-backed buffer and, depending on
 * download_type, queued for download. Queries from the instrument are answered from that buffer.
 * Results are rewritten and posted to the data server. Outgoing entries wait in m_DeviceMsgQue,
 * and vmMsg holds the one handed to the link layer. A worker thread hands over the head only while
 * the link is connected and vmMsg is null. The OnAstmMessageSent and OnAstmMessageFail callbacks
 * remove that entry and clear vmMsg, so entries go out one at a time in queue order.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.Panther
{
    /// <summary>
    /// Implementing IAstm1381Callback lets the link layer report sent, failed and received
    /// messages, write bytes through SendToDevice and use this module's logger and name.
    /// </summary>
    public class QuaritoPanther: xTranslatorBase, IAstm1381Callback
    {
        private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
        private SyncList<PantherQueueEntry> m_DeviceMsgQue = new SyncList<PantherQueueEntry>();
        /// <summary>
        /// The entry currently handed to the link layer, or null when none is. ProcessDeviceQue
        /// sets it; the sent and fail callbacks and a resource_closed error clear it.
        /// </summary>
        private VarMutex<PantherQueueEntry> vmMsg = new VarMutex<PantherQueueEntry>(); 
        private Guid m_ResourceUid = Guid.Empty;
        /// <summary>
        /// Orders stay here until downloaded, and xAstmUtil.makeQueue looks up queried specimen ids
        /// in it.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        private ThreadProcImpl m_ThreadToDevice;
        /// <summary>
        /// Marks the no-orders query reply built in OnAstmMessageReceived, which ProcessDeviceQue
        /// sends without the order edits.
        /// </summary>
        private const String m_DummyQuery = "internal-dummy-query-type";
        private String m_SenderID = String.Empty;
        private String m_ReceiverID = String.Empty;

        public QuaritoPanther(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(this.m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
        }
        protected override void InitializeTranslator()
        {
            m_RoutedMsgBuffer.ReadFromDisk();
            m_AstmImpl.Initialize(this);

            // Only Auto and Manual requeue stored orders at startup. QueryBased leaves them on
            // disk for queries to find, and any other value queues nothing. Each requeued entry's
            // GuidList holds its own uid.
            if(m_params["download_type"] != "QueryBased")
            {
                switch(m_params["download_type"])
                {
                    case "Auto":
                    case "Manual":
                        List<xAstmQueueEntry> lst = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                        this.Log.Debug1("Preparing " + lst.Count.ToString()+ " que entries for auto download");
                        foreach(xAstmQueueEntry itm in lst)
                        {
                            PantherQueueEntry lqe = new PantherQueueEntry()
                            {
                                ContainerXwmType = itm.ContainerXwmType,
                                Storage = itm.Storage,
                                MessageUid = itm.MessageUid,
                                GuidList = new List<Guid>() { itm.MessageUid },
                            };
                            m_DeviceMsgQue.Add(lqe);
                        }
                        break;
                    default:
                        break;
                }
            }
            vmMsg.Value = null;
            m_SenderID = m_params.ParamString("sender_id", "");
            // These ids go only into the headers of query replies; the receiver defaults to xLab
            // and the sender to empty.
            m_ReceiverID = m_params.ParamString("receiver_id", "xLab");
            m_ThreadToDevice = ThreadProcImpl.CreateThread("PantherOut-" + this.ModuleName, ToDeviceQueProc);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // The worker thread is stopped and waited for with no timeout before the link
                // layer is destroyed, and the finally block sets inactive even if either step
                // throws.
                LinkState = eLinkState.closing;
                if(m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit(-1);
                }
                m_AstmImpl.Destroy();
            }
            finally
            {
                LinkState = eLinkState.inactive;
            }
        }

        private void ConnectToResource()
        {
            this.LinkState = eLinkState.connecting;
            this.m_Connector.Post(new xmOpenResource(this.ModuleUid));   //  This is explicit since this component is only TCP
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            this.m_log.Debug4("Connected");
            this.m_ResourceUid = xm_.ResourceUid;
            this.LinkState = eLinkState.connected;
            // Once TCP is open, the link layer is put in waitingselection.
            this.m_AstmImpl.AstmLinkState = eAstmLinkState.waitingselection;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            this.m_log.Debug4("Disconnected");
            this.m_ResourceUid = Guid.Empty;
            
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            this.m_AstmImpl.HandleNewData(xm_.Data);
        }

        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError xme_ = xm_ as xmTransportError;
                switch (xme_.TransportError)
                {
                    // On a read error the link is marked inactive and a reconnect starts at once;
                    // vmMsg is left as it is.
                    case eTransportError.socket_error_read:
                        this.LinkState = eLinkState.inactive;
                        this.m_AstmImpl.AstmLinkState = eAstmLinkState.disconnecting;    //  At inactive (through disconnect) it will be inactive
                        this.ConnectToResource();
                        break;
                    // On resource_closed the in-flight message is reported as rejected and
                    // released, but it stays in m_DeviceMsgQue. It goes out again once the link is
                    // connected, and no reconnect is started here.
                    case eTransportError.resource_closed:
                        this.LinkState = eLinkState.inactive;
                        this.m_AstmImpl.AstmLinkState = eAstmLinkState.disconnecting;
                        if (vmMsg.Value != null)
                            this.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.mc_received_rejection, "Access II disconnected preventing an upload or order " + xm_.Message + " prineTia will attempt to reconnect and send this message");
                        vmMsg.Value = null;
                        break;
                    default:
                        break;
                }
                
            }
            else
            {
                this.PostToParent(xm_);
            }
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }
        
        private void HandleMessage(xmRun xm_)
        {
            this.ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(this.ModuleUid);
            xm.DevInfo = new DeviceInfo()
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.translator,
                DeviceName = this.ModuleName,
                DeviceDesc = this.m_module.description,
            };
            this.PostToParent(xm);
        }
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only xwmOrder payloads are handled. The order is set to version 1 and receiver xLab,
            // and patient dates use yyyyMMdd. A blank priority is removed and R appended, so a
            // blank O-6 read as [""] becomes ["R"] and ["S"] becomes ["S","R"].
            if(xm_.xwmMessage is xwmOrder)
            {
                xwmOrder xmo = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb = new PacketBuffer(xmo.BinaryBlob, false);
                xAstmStorage storage = new xAstmStorage();
                if(!storage.Deserialize(pb, true))
                {
                    this.m_log.Error("Unable to deserilize ASTM from " + xmo.GetType() + ", " + xmo.MessageUid.ToString() );
                    return;
                }
                storage.Header.f13_Version = "1";       //  Legacy 1994 version (ex. not using Unicode at section 5.6.2
                storage.Header.f10_ReceiverID.c01_c1 = "xLab";
                foreach (xAstmPatient pt in storage.Header.Patients)
                {
                    pt.FormatDateTime_f08 = "yyyyMMdd";
                    foreach (xAstmOrder ord in pt.Orders)
                    {
                        ord.f06_Priorities.Remove(String.Empty);     //  The blank component a blank O-6 reads as
                        ord.f06_Priorities.Add("R");
                    }
                }

                // Both entries reference the same storage object, so later edits made through
                // either one reach both.
                xAstmQueueEntry que = new xAstmQueueEntry()
                {
                    ContainerXwmType = xmo.GetType().AssemblyQualifiedName,
                    MessageUid = xmo.MessageUid,
                    Storage = storage,
                };

                PantherQueueEntry lqe = new PantherQueueEntry()
                {
                        ContainerXwmType = xmo.GetType().AssemblyQualifiedName,
                        MessageUid = xmo.MessageUid,
                        Storage = storage,
                 };
                //  Must be 'Manual', 'Auto' or 'UploadOnly'
                switch (m_params["download_type"])
                {
                    // QueryBased only stores the order and Auto or Manual also queues it for
                    // download. UploadOnly logs and drops it, and any other value drops it
                    // silently.
                    case "QueryBased":
                        m_RoutedMsgBuffer.Add(que);
                        break;
                    case "Auto":
                    case "Manual":
                        m_RoutedMsgBuffer.Add(que);
                        m_DeviceMsgQue.Add(lqe);
                        break;
                    case "UploadOnly":
                        m_log.Debug("Order received for an Upload Only Instrument");
                        break;
                    default:
                        break;
                } 
            }
        }

        private void ProcessDeviceQue()
        {
            // Peek leaves the entry queued until a link-layer callback removes it.
            PantherQueueEntry lqe = m_DeviceMsgQue.Peek();
            if (lqe == null)
                return;
            vmMsg.Value = lqe;
            PacketBuffer pb = new PacketBuffer();
            if(lqe.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName)
            {
                // For orders, every record type becomes Q except Y, which stays. The serialized
                // text is logged before the storage goes to the link layer.
                foreach(xAstmPatient pt in lqe.Storage.Header.Patients)
                {
                    pt.FormatDateTime_f08 = "yyyyMMdd";
                    foreach(xAstmOrder ord in pt.Orders)
                    {
                        if (ord.f26_RecordType != "Y")      //  A no-information record stays one
                            ord.f26_RecordType = "Q";
                    }
                }
                pb = new PacketBuffer();
                pb = lqe.Storage.Serialize(pb);
                m_log.Debug1("Queing ASTM Message: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));
                m_AstmImpl.QueMessageToDevice(lqe.Storage);
            }
            else if( lqe.ContainerXwmType == m_DummyQuery)
            {
                pb = new PacketBuffer();
                pb = lqe.Storage.Serialize(pb);
                m_log.Debug1("Queing ASTM Message: " + Environment.NewLine + pb.GetRangeCopyAsString(0, pb.Length));
                m_AstmImpl.QueMessageToDevice(lqe.Storage);
            }
        }

        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while(true)
            {
                if (exitEvent_.WaitOne(1000))
                    break;
                
                // Each second, the head is processed only if the link is connected, the queue is
                // non-empty and nothing is in flight.
                if( this.LinkState == eLinkState.connected)
                {
                    if(!m_DeviceMsgQue.isEmpty)
                    {
                        if (vmMsg.Value == null)
                            ProcessDeviceQue(); 
                    }
                    
                }
            }
        }

        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            // A sent entry is dropped from the queue. Status goes to its own uid if that is
            // non-empty, and otherwise to each non-empty uid in GuidList, as in a query reply.
            // Buffer entries matching that uid or any GuidList uid are then deleted from disk.
            if (vmMsg.Value != null)
            {
                m_DeviceMsgQue.Remove(vmMsg.Value);
                if(vmMsg.Value.MessageUid != Guid.Empty)
                {
                    this.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.mc_sndme_completed, "Download Complete");
                }
                else if (vmMsg.Value.GuidList != null)      //  The answer to a query: the orders it carries
                {
                    foreach (Guid uid in vmMsg.Value.GuidList.FindAll(g => g != Guid.Empty))
                        this.SendStatusMessage(uid, kvStatusCode.mc_sndme_completed, "Download Complete");
                }
                //  A downloaded order leaves the disk-backed buffer
                foreach (xAstmQueueEntry sent in m_RoutedMsgBuffer.Find(itm => itm.MessageUid == vmMsg.Value.MessageUid || (vmMsg.Value.GuidList != null && vmMsg.Value.GuidList.Contains(itm.MessageUid))))
                    m_RoutedMsgBuffer.Remove(sent);
                vmMsg.Value = null;
            }
            
        }

        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            // A failed entry is reported as rejected and dropped, not retried.
            this.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.mc_received_rejection, "Instrument Nak'ed message");
            m_DeviceMsgQue.Remove(vmMsg.Value);
            vmMsg.Value = null;
        }

        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            // A message with a query record is answered and only its first query is used; a
            // message without one is treated as results.
            xAstmQuery qry = storage_.Header.Queries.FirstOrDefault();
            PacketBuffer wpb = new PacketBuffer();
            wpb = storage_.Serialize(wpb);
            m_log.Debug1("Astm Message Received: " + Environment.NewLine + wpb.GetRangeCopyAsString(0, wpb.Length));

            Boolean fndOrders = false;      //  Used to determine if a status-only message should be sent in échange for results
            if (qry != null )
            {
                List<xAstmQueueEntry> tmpQueList = new List<xAstmQueueEntry>();
                // Each specimen id is looked up in the disk buffer. An id with no stored order
                // gets a new order with record type Y for that id.
                foreach (String sid in qry.f03_StartingRangeId.c01_Repeats)
                {
                    xAstmQueueEntry que = xAstmUtil.makeQueue(sid, this.m_RoutedMsgBuffer);
                    if(que == null)
                    {
                        xAstmStorage nxtStore = new xAstmStorage();
                        nxtStore.Header = new xAstmHeader(nxtStore)
                        {
                            f05_SenderId = new List<String>() { "xLab" },
                            f10_ReceiverID = new xAstmReceiverIdInfo(storage_) { c01_c1 = "Panther" },
                            f12_ProcessingID = "P",
                            f13_Version = "1"
                        };
                        nxtStore.Header.Patients.Add(new xAstmPatient(nxtStore));
                        xAstmOrder no = new xAstmOrder(nxtStore);
                        no.f03_SpecimenIds.Add(sid);
                        no.f06_Priorities = new List<String>() { "R"};
                        no.f07_RequestedOrderedTimestamp = DateTime.Now;
                        no.f26_RecordType = "Y";
                        nxtStore.Header.Patients[0].Orders.Add(no);                       
                        xAstmQueueEntry newQe = new xAstmQueueEntry()
                        {
                            Timestamp = DateTime.Now,
                            Storage = nxtStore,
                        };
                        tmpQueList.Add(newQe);
                    }
                    else
                    {
                        tmpQueList.Add(que);
                        fndOrders = true;
                    }
                }

                if(!fndOrders)
                {
                    xAstmStorage dummyStorage = new xAstmStorage();
                    dummyStorage.Header = new xAstmHeader(dummyStorage)
                    {
                        f10_ReceiverID = new xAstmReceiverIdInfo(dummyStorage) { c01_c1 = m_ReceiverID },
                        f05_SenderId = new List<String>() { m_SenderID },
                        f12_ProcessingID = "P",
                        f13_Version = "1"
                    };
                    dummyStorage.Terminator = new xAstmTerminator(dummyStorage)
                    {
                        f03_TerminationCode = "I"
                    };
                    //  Should never be sending an ACK - however, there needs to be an ack!
                    PantherQueueEntry lqe = new PantherQueueEntry();
                    lqe.MessageUid = Guid.Empty;
                    lqe.ContainerXwmType = m_DummyQuery;
                    lqe.Storage = dummyStorage;
                    m_DeviceMsgQue.Add(lqe);
                    return;
                }
                else
                {
                    //  Send a message that order(s)- has been found
                    xAstmStorage foundOrderStorage = new xAstmStorage();
                    // With at least one stored order, a single reply with termination N carries
                    // the first patient of each entry, Y placeholders included. For example, a
                    // query for S1 and S2 where only S1 is stored yields two patients: S1's order
                    // and a Y record for S2.
                    foundOrderStorage.Header = new xAstmHeader(foundOrderStorage)
                    {
                        f10_ReceiverID = new xAstmReceiverIdInfo(foundOrderStorage) { c01_c1 = m_ReceiverID },
                        f05_SenderId = new List<String>() { m_SenderID },
                        f12_ProcessingID = "P",
                        f13_Version = "1"
                    };
                    foundOrderStorage.Terminator = new xAstmTerminator(foundOrderStorage)
                    {
                        f03_TerminationCode = "N"
                    };

                    // Collects every entry's uid so OnAstmMessageSent can report and delete them;
                    // Guid.Empty values are skipped there.
                    List<Guid> guidLst = new List<Guid>();
                    foreach(xAstmQueueEntry que in tmpQueList)
                    {
                        foundOrderStorage.Header.Patients.Add(que.Storage.Header.Patients[0]);
                        guidLst.Add(que.MessageUid);
                    }

                    PantherQueueEntry lqe = new PantherQueueEntry()
                    {
                        MessageUid = Guid.Empty,
                        ContainerXwmType = typeof(xwmOrder).AssemblyQualifiedName,
                        GuidList = guidLst,
                        Storage = foundOrderStorage,
                        Timestamp = DateTime.Now
                    };
                    m_DeviceMsgQue.Add(lqe);
                }
            }
            else
            {
                PacketBuffer pb = new PacketBuffer();
                xwmResults xmr;

                foreach (xAstmPatient apt in storage_.Header.Patients)
                {
                    foreach (xAstmOrder ord in apt.Orders)
                    {
                        // In results, action code Q marks the patient type as 12, and every other
                        // action code becomes N. The specimen type is then cleared.
                        if(ord.f12_ActionCode == "Q")
                        {
                            apt.f36x_PatientType = "12";    //  Demo Result
                        }
                        else
                        {
                            ord.f12_ActionCode = "N";
                        }

                        String spectype = String.Empty;
                        ord.f16_SpecimenDescriptor.c01_SpecimenType = spectype;  
                        String tmpFlags = String.Empty;

                        if(ord.Results.Count ==0 && ord.f05_TestIds.Count > 0)
                        {
                            xAstmResult nxresult = new xAstmResult(storage_);
                            nxresult.f02_SequenceNr = 1;            //  Results are taken to be serial
                            nxresult.f03_TestIds.Add(ord.f05_TestIds[0]);
                            nxresult.f03_TestIds[0].ExtraComps.AddRange(new String[] { "", "", "", "F" });
                            nxresult.f04_ResulValues.Add("");
                            tmpFlags = "I";
                            nxresult.f07_ResultAbnormal.Add("I");
                            nxresult.f09_ResultStatus = "F";
                            ord.Results.Add(nxresult);
                        }

                        foreach (xAstmResult rslt in ord.Results)
                        {
                            if(rslt.f04_ResulValues.Count > 0 && rslt.f03_TestIds.Count > 0)
                            {
                                String ResultType = String.Empty;
                                if (rslt.f03_TestIds[0].ExtraComps.Count > 6)
                                {
                                    ResultType = rslt.f03_TestIds[0].ExtraComps[6];
                                }
                                
                                if (ResultType != "F")
                                {
                                    rslt.f03_TestIds[0].c04_TestCode = ResultType + rslt.f03_TestIds[0].c04_TestCode;
                                    this.m_log.Debug("Result Type: " + ResultType + " Test Code modified to:" + rslt.f03_TestIds[0].c04_TestCode);
                                    continue;
                                }
                            }

                            // For patient type 12, the lab id is taken from the sixth extra
                            // component of the first test id.
                            if (apt.f36x_PatientType == "12" && rslt.f03_TestIds.Count > 0 && rslt.f03_TestIds[0].ExtraComps.Count > 5)
                            {
                                apt.f04_LabId = rslt.f03_TestIds[0].ExtraComps[5];
                            }
                            if (rslt.f07_ResultAbnormal.Count == 0)
                                continue;
                            switch (rslt.f07_ResultAbnormal[0])
                            {
                                case "HIGH":
                                    tmpFlags = "H";
                                    break;
                                case "HH":
                                    tmpFlags = "HH";
                                    break;
                                case "LOW":
                                    tmpFlags = "L";
                                    break;
                                case "LL":
                                    tmpFlags = "LL";
                                    break;
                                case "<":
                                    tmpFlags = "L";
                                    break;
                                case ">":
                                    tmpFlags = "H";
                                    break;
                                default:
                                    break;
                            }
                            rslt.f07_ResultAbnormal[0] = tmpFlags;
                            tmpFlags = String.Empty;
                        }
                        
                    }
                }

                pb = new PacketBuffer();
                // The rewritten storage is sent as an ASTM results blob under a new uid from the
                // engine and routed to the data server.
                xmr = new xwmResults()
                {
                    MessageUid = Guid.NewGuid(),
                    SendingEntityUidType = kvKey.mc_engine,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.mc_NoneSpecified,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = this.ModuleUid,
                    BlobType = kvKey.xm_astm_blob,
                    BinaryBlob = storage_.Serialize(pb).GetRangeCopy(0, pb.Length),
                };
                PostToParent(new xmRoutedWireMessage(this.ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, xmr));
            }
        }

        /// <summary>
        /// The link layer's control characters and frames are written to the currently open
        /// resource.
        /// </summary>
        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            this.WriteDataToConnector(this.m_ResourceUid, val_);
        }

        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            this.WriteDataToConnector(this.m_ResourceUid, frameUid_, pb_);
        }

        ILogger IAstm1381Callback.ProvideLogger()
        {
            return this.m_log;
        }

        string IAstm1381Callback.ProvideModuleName()
        {
            return this.ModuleName;
        }
    }
}
