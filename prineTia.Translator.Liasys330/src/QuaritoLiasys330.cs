/*
 * Bridges engine order and result messages to an instrument that speaks ASTM 1381 through a
 * connector resource. Incoming orders are deserialized into ASTM storage and kept in a disk-backed
 * buffer. Depending on the download_type parameter, they are also placed in a device queue right
 * away, or only when the instrument sends a query. A background thread polls every 100 ms; while
 * the link is connected and no download is in flight, it merges the queued orders into one ASTM
 * message and hands it to the ASTM layer. The ASTM layer calls back here on send success or
 * failure, which reports status and clears the in-flight marker vmMsg so the next download can
 * start; received messages without a query are rewritten and forwarded as results to the data
 * server.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Translator.Liasys330
{
    public class QuaritoLiasys330 : xTranslatorBase, IAstm1381Callback
    {
        /// <summary>
        /// ASTM protocol engine; it gets this instance as its callback in InitializeTranslator and
        /// is fed raw bytes by the xmDataAvailable handler.
        /// </summary>
        private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
        /// <summary>
        /// Entries waiting to be downloaded to the instrument; the poll thread only takes from it
        /// while the link is connected.
        /// </summary>
        private SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        /// <summary>
        /// Persisted copy of accepted orders; an entry leaves it only in OnAstmMessageSent, so
        /// orders survive a restart and are read back in InitializeTranslator.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        /// <summary>
        /// Connector resource handle, set when the resource opens and reset to Guid.Empty on close;
        /// every write to the device goes through it.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;
        private ThreadProcImpl m_ThreadToDevice = null;

        /// <summary>
        /// In-flight marker: non-null from the moment ProcessDeviceQue starts a download until the
        /// sent, fail or port-lost path clears it; the poll thread starts nothing while it is set.
        /// </summary>
        private VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();
        private List<xAstmQueueEntry> m_AllMsgQue = new List<xAstmQueueEntry>();   // the entries merged into the message out

        public

        QuaritoLiasys330(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // The queue file sits in the configured database directory and is named after the
            // module, e.g. "Lab1-queue.db" for module "Lab1", so each module instance keeps its
            // own file.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
        }

        #region IAstm1381Callback Members

        /// <summary>
        /// Reports Pass for every entry merged into the last download and drops each of them from
        /// the persisted buffer; only the entry held in vmMsg is removed from the device queue, and
        /// clearing vmMsg lets the poll thread start the next download.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            if (vmMsg.Value != null)
            {
                foreach (var sent in m_AllMsgQue)
                {
                    this.SendStatusMessage(sent.MessageUid, kvStatusCode.StatusCode_Pass, "Download successful");

                    m_RoutedMsgBuffer.Remove(sent);
                }
                m_DeviceMsgQue.Remove(vmMsg.Value);
                vmMsg.Value = null;
            }
        }

        /// <summary>
        /// Only the entry in vmMsg gets the Fail status and leaves the device queue; it stays in
        /// the persisted buffer.
        /// </summary>
        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            if (vmMsg.Value != null)
            {
                this.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.StatusCode_Fail, " Instrument failed to Ack a frame");
                m_DeviceMsgQue.Remove(vmMsg.Value);

                vmMsg.Value = null;
            }
        }

        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            // A query record in the header means the instrument is asking for work; without one,
            // the message is handled as results.
            var query = storage_.Header.Queries.FirstOrDefault();
            if (query != null)
            {
                // Candidates come from the persisted buffer rather than the device queue, so in
                // QueryBased mode orders that were never queued can be found here.
                var msgList = m_RoutedMsgBuffer.Find(itm =>
                {
                    return
                        itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName;
                });

                foreach (var msg in msgList)
                {
                    var header = msg.Storage.Header;

                    foreach (var p in header.Patients)
                    {
                        // An order matches when the query covers all ids (fAll) or its specimens
                        // include the queried specimen id; a match queues the whole entry, not
                        // only that order.
                        foreach (var order in p.Orders)
                        {
                            // a message goes to the device once, however many of its orders match
                            if ((query.f03_StartingRangeId.fAll || order.ContainsSpecimen(query.f03_StartingRangeId.c02_SpecimenId))
                                && this.m_DeviceMsgQue.Find(itm => itm == msg).Count == 0)
                            {
                                this.m_DeviceMsgQue.Add(msg);
                            }
                        }
                    }
                }
            }
            else
            {
                // Sending Results to QuaritoDataServer
                foreach (var patient in storage_.Header.Patients)
                {
                    foreach (var order in patient.Orders)
                    {
                        // Every forwarded order carries action code "N".
                        order.f12_ActionCode = "N";

                        // Overwrite the input
                        var TestId = string.Empty;

                        switch (order.f16_SpecimenDescriptor.c01_SpecimenType)
                        {
                            case "0":
                                TestId = "SRM";
                                break;
                            case "1":
                                TestId = "URN";
                                break;
                            default:
                                TestId = "SRM";
                                break;
                        }

                        foreach (var result in order.Results)
                        {
                            TestId = string.Empty;

                            // Empty Result Abnormal Flag as it is not sure if that 
                            // is required for PSR.
                            if (result.f07_ResultAbnormal[0] == "E")
                            {
                                result.f07_ResultAbnormal[0] = string.Empty;
                            }

                            // V:  The result has been verified by and authorized. 
                            // Status is changed to Final
                            if (result.f09_ResultStatus == "V")
                            {
                                result.f09_ResultStatus = "F";
                            }
                        }
                    }
                }

                // pb receives the serialized storage; only its first pb.Length bytes are copied
                // into the blob, which carries the rewritten results.
                var pb = new PacketBuffer();

                var rsltMsg = new xwmResults()
                {
                    MessageUid = Guid.NewGuid(),
                    SendingEntityUidType = kvKey.KeyType_Engine,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.KeyType_All,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = this.ModuleUid,
                    BlobType = kvKey.KeyType_Astm1381_Storage,
                    BinaryBlob = storage_.Serialize(pb).GetRangeCopy(0, pb.Length)
                };

                // Results go to the data server uid taken from the config, wrapped as a routed
                // wire message from this module.
                this.PostToParent(new xmRoutedWireMessage(this.ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, rsltMsg));
            }
        }

        ILogger IAstm1381Callback.ProvideLogger()
        {
            return m_log;
        }

        string IAstm1381Callback.ProvideModuleName()
        {
            return this.ModuleName;
        }

        /// <summary>
        /// Both SendToDevice overloads write through m_ResourceUid, which is Guid.Empty until the
        /// resource has opened.
        /// </summary>
        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            base.WriteDataToConnector(m_ResourceUid, val_);
        }

        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            base.WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }

        #endregion

        /// <summary>
        /// Marks the link Connecting and asks the connector to open the resource; only the
        /// xmResourceOpen reply sets it to Connected.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.LinkState_Connecting;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            // The resource uid is stored before the ASTM layer is told the link is up, so its
            // first writes have a target.
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.LinkState_Connected;

            m_AstmImpl.AstmLinkState = eAstmLinkState.AstmLinkState_Connected;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
            
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            // Raw bytes are logged, then passed to the ASTM layer, which reports complete messages
            // through OnAstmMessageReceived.
            m_log.BinaryDump("Received bytes:", xm_.Data.RawUnsafeBuffer, xm_.Data.Length);

            m_AstmImpl.HandleNewData(xm_.Data);
        }

        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                var err = xm_ as xmTransportError;

                switch (err.TransportError)
                {
                    // A closed port triggers an immediate reconnect.
                    case eTransportError.TransportError_PortClosed:

                        LinkState = eLinkState.LinkState_Disconnected;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.AstmLinkState_Disconnected;
                        this.ConnectToResource();
                        break;

                    // A lost port does not reconnect here; the in-flight download is failed and
                    // vmMsg cleared, but its entry stays in the device queue and in the persisted
                    // buffer.
                    case eTransportError.TransportError_PortLost:

                        LinkState = eLinkState.LinkState_Disconnected;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.AstmLinkState_Disconnected;

                        if (vmMsg.Value != null)
                        {
                            this.SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.StatusCode_Fail, " Instrument disconnected");
                            vmMsg.Value = null;
                        }
                        break;
                }
            }
            else
            {
                // Errors other than transport errors are passed up unchanged.
                PostToParent(xm_);
            }
        }

        #region IMessageQueHandler Members

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast picks the HandleMessage overload by the message's runtime type, so
            // a transport error subtype lands in the xmError overload; a type with no matching
            // overload makes the runtime binder throw.
            HandleMessage((dynamic)xm_);
        }

        #endregion

        private void HandleMessage(xmRun xm_)
        {
            // xmRun starts the first connection attempt.
            this.ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Replies to the parent with this module described as an analyzer.
            var msg = new xmDeviceInfoAvailable(this.ModuleUid);
            msg.DevInfo = new DeviceInfo()
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.DeviceType_Analyzer,
                DeviceName = this.ModuleName,
                DeviceDesc = this.m_module.description
            };

            this.PostToParent(msg);
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                var msg = xm_.xwmMessage as xwmOrder;
                var pb = new PacketBuffer(msg.BinaryBlob, false);
                var storage = new xAstmStorage();

                // If the blob does not deserialize, the order is logged and dropped without being
                // buffered or queued.
                if (storage.Deserialize(pb, true) == false)
                {
                    m_log.Error("Unable to deserilize ASTM from " + msg.GetType()?.ToString() + ", " + msg.MessageUid.ToString());
                    return;
                }

                var entry = new xAstmQueueEntry()
                {
                    ContainerXwmType = msg.GetType().AssemblyQualifiedName,
                    MessageUid = msg.MessageUid,
                    Storage = storage
                };

                // QueryBased only buffers and waits for a query; Auto and Manual buffer and queue
                // at once; UploadOnly logs and discards; any other value keeps nothing.
                switch (m_params["download_type"])
                {
                    case "QueryBased":
                        m_RoutedMsgBuffer.Add(entry);
                        break;
                    case "Auto":
                        m_RoutedMsgBuffer.Add(entry);
                        m_DeviceMsgQue.Add(entry);
                        break;
                    case "Manual":
                        m_RoutedMsgBuffer.Add(entry);
                        m_DeviceMsgQue.Add(entry);
                        break;
                    case "UploadOnly":
                        m_log.Debug("Order received for an Upload Only Instrument");
                        break;
                }
            }
        }

        private void ProcessDeviceQue()
        {
            var msg = m_DeviceMsgQue.Peek();

            // An empty queue means no download starts and vmMsg stays null.
            if (msg == null)
            {
                return;
            }

            // vmMsg is set before merging so the poll thread starts no second download; it holds
            // only the peeked entry, while m_AllMsgQue collects every entry merged.
            vmMsg.Value = msg;
            m_AllMsgQue.Clear();

            // Data is transformed into one big message.
            var newStorage = new xAstmStorage();
            var newHeader = new xAstmHeader(newStorage);
            newStorage.Header = newHeader;

            // Patient sequence numbers run on across all merged entries, while order numbers
            // restart at 1 for each patient.
            int newPatientSeqNr = 1;

            int newOrderSeqNr = 1;

            int patientMultipleCnt = 0;

            for (; ; )
            {
                // Reads entries until Next returns null; entries whose container type is not an
                // order are skipped and not merged.
                msg = m_DeviceMsgQue.Next();

                if (msg == null)
                {
                    break;
                }
                else
                {
                    if (msg.ContainerXwmType != typeof(xwmOrder).AssemblyQualifiedName)
                    {
                        continue;
                    }
                }

                m_AllMsgQue.Add(msg);

                foreach (var patient in msg.Storage.Header.Patients)
                {
                    var newPat = new xAstmPatient(newStorage);

                    // Copies the patient identity, writing the birth date as yyyyMMdd and blanking
                    // the name's initial and suffix.
                    newPat.FormatDateTime_f08 = "yyyyMMdd";

                    newPat.f02_SequenceNr = newPatientSeqNr++;
                    newPat.f03_PracticeId = patient.f03_PracticeId;
                    newPat.f04_LabId = patient.f04_LabId;
                    newPat.f06_Patient = patient.f06_Patient.Clone(msg.Storage);
                    newPat.f06_Patient.c03_Initial = "";
                    newPat.f06_Patient.c04_Suffix = "";
                    newPat.f08_DOB = patient.f08_DOB;
                    newPat.f09_Sex = patient.f09_Sex;
                    newHeader.Patients.Add(newPat);

                    newOrderSeqNr = 1;

                    foreach (var order in patient.Orders)
                    {
                        // Each test id becomes its own order record with the source order's first
                        // specimen id and first priority; e.g. one patient with orders of 3 and 2
                        // tests yields orders numbered 1 to 5.
                        foreach (var newTest in order.f05_TestIds)
                        {
                            var newOrder = new xAstmOrder(newStorage);
                            newOrder.f02_SequenceNr = newOrderSeqNr++;
                            newOrder.f03_SpecimenIds.Add(order.f03_SpecimenIds[0]);
                            newOrder.f05_TestIds.Add(newTest);
                            newOrder.f06_Priorities.Add(order.f06_Priorities[0]);
                            newOrder.f12_ActionCode = order.f12_ActionCode;

                            var specType = string.Empty;

                            // Specimen type names map to instrument codes: "URN" becomes "1",
                            // while "SRM" and any other value become "0".
                            switch (order.f16_SpecimenDescriptor.c01_SpecimenType)
                            {
                                case "SRM":
                                    specType = "0";
                                    break;
                                case "URN":
                                    specType = "1";
                                    break;
                                default:
                                    specType = "0";
                                    break;
                            }

                            newOrder.f26_RecordType = "O";
                            newOrder.f16_SpecimenDescriptor.c01_SpecimenType = specType;
                            newPat.Orders.Add(newOrder);
                        }
                    }

                    patientMultipleCnt++;
                }
            }

            // The ASTM layer later reports this merged message through OnAstmMessageSent or
            // OnAstmMessageFail.
            m_AstmImpl.QueMessageToDevice(newStorage);
        }

        /// <summary>
        /// Polls every 100 ms until exitEvent_ is signalled; a download starts only when connected,
        /// the queue is non-empty and nothing is in flight.
        /// </summary>
        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            for (; ; )
            {
                if (exitEvent_.WaitOne(100))
                {
                    break;
                }

                if (LinkState == eLinkState.LinkState_Connected && m_DeviceMsgQue.isEmpty == false)
                {
                    if (vmMsg.Value == null)
                    {
                        ProcessDeviceQue();
                    }
                }
            }
        }

        protected override void InitializeTranslator()
        {
            // Persisted orders are loaded before anything else uses the buffer.
            m_RoutedMsgBuffer.ReadFromDisk();

            m_AstmImpl.Initialize(this);

            // Except in QueryBased mode, persisted orders go back into the device queue, so orders
            // not confirmed as sent before a restart are downloaded again.
            if (m_params["download_type"] != "QueryBased")
            {
                var orderList = m_RoutedMsgBuffer.Find(itm =>
                {
                    return
                        itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName;
                });

                foreach (var order in orderList)
                {
                    m_DeviceMsgQue.Add(order);
                }
            }

            vmMsg.Value = null;

            // The poll thread starts last, once the queue and vmMsg are ready.
            m_ThreadToDevice = ThreadProcImpl.CreateThread("AccessOut-" + this.ModuleName, this.ToDeviceQueProc);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                // Destroying makes the poll thread's Connected check fail, so no new download
                // starts from here on.
                LinkState = eLinkState.LinkState_Destroying;

                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    // Waits with no timeout for the thread to end before the ASTM layer is
                    // destroyed.
                    m_ThreadToDevice.WaitForExit(-1);
                }

                m_AstmImpl.Destroy();
            }
            finally
            {
                // The link ends up Disconnected even if stopping the thread or destroying the ASTM
                // layer throws.
                LinkState = eLinkState.LinkState_Disconnected;
            }
        }
    }
}
