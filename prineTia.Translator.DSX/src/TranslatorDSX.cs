/*
 * Buffers incoming orders on disk, sends them to an instrument over ASTM when it queries for them,
 * and forwards its results upstream. Orders arrive as routed wire messages and wait in a
 * disk-backed list. An instrument query turns pending orders into a DSXQueueEntry on a device
 * queue. A polling thread reshapes one queued entry at a time and hands it to the ASTM layer. The
 * ASTM callbacks then report success or failure per order, match later manufacturer error records
 * to the last download, and wrap result messages for the data server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.DSX
{
    /// <summary>
    /// Disk-queue record for one download to the instrument, which may combine several routed
    /// orders into a single ASTM storage.
    /// </summary>
    class DSXQueueEntry : IDiskQueueEntry
    {
        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }

        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }

        /// <summary>
        /// Aliases the explicitly implemented DQE_EntryUid, so the queue identity and MessageUid
        /// are the same Guid.
        /// </summary>
        public Guid MessageUid { get { return ((IDiskQueueEntry)this).DQE_EntryUid; } set { ((IDiskQueueEntry)this).DQE_EntryUid = value; } }

        public DateTime Timestamp { get { return ((IDiskQueueEntry)this).DQE_Timestamp; } set { ((IDiskQueueEntry)this).DQE_Timestamp = value; } }

        public string ContainerXwmType { get; set; }

        public xAstmStorage Storage { get; set; }

        public kvStatusCode DQE_Status { get; set; }

        /// <summary>
        /// Uids of the routed orders merged into this entry; serialized as a count followed by each
        /// Guid.
        /// </summary>
        public List<Guid> MessagesUids = new List<Guid>();

        /// <summary>
        /// Set only when deserializing, to the count read from the buffer; building or serializing
        /// an entry leaves it at zero.
        /// </summary>
        public int CountUids;

        /// <summary>
        /// Writes MessageUid, the length-prefixed type name, the uid count with each uid, then the
        /// storage; DQE_Deserialize must read in exactly this order. Timestamp and DQE_Status are
        /// not written.
        /// </summary>
        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);

            pb_.Write(MessagesUids.Count);
            foreach( var id in MessagesUids )
            {
                pb_.Write(id);
            }
            Storage.Serialize(pb_);
        }

        /// <summary>
        /// Mirrors DQE_Serialize field by field, replacing MessagesUids with a fresh list so a
        /// reused instance does not keep old uids.
        /// </summary>
        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();

            CountUids = pb_.ReadInt32();
            MessagesUids = new List<Guid>();
            for(int i = 0; i < CountUids; i++)
            {
                MessagesUids.Add(pb_.ReadGuid());
            }

            Storage = new xAstmStorage();
            Storage.Deserialize(pb_, true);
        }
    }

    /// <summary>
    /// Translator between routed orders and results and an instrument speaking ASTM over a
    /// connector resource, with the ASTM layer calling back through IAstm1381Callback.
    /// </summary>
    public class QuaritoDSX : xTranslatorBase, IAstm1381Callback
    {
        private xAstm1381Impl m_AstmImpl = new xAstm1381Impl();
        /// <summary>
        /// Pending orders, persisted to a per-module file and removed only once a download of them
        /// succeeds or fails.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        /// <summary>
        /// Downloads awaiting transmission; an entry stays here until the send or fail callback
        /// removes it.
        /// </summary>
        private SyncList<DSXQueueEntry> m_DeviceMsgQue = new SyncList<DSXQueueEntry>();
        private ThreadProcImpl m_ThreadToDevice;
        private Guid m_ResourceUid = Guid.Empty;

        /// <summary>
        /// Routed orders included in the queued downloads; each gets a status message when the send
        /// completes or fails.
        /// </summary>
        List<xAstmQueueEntry> uploads = new List<xAstmQueueEntry>();
        /// <summary>
        /// Orders from the last successful download, kept so manufacturer error records can be
        /// matched back by specimen id.
        /// </summary>
        List<xAstmQueueEntry> uploads4Mfg = new List<xAstmQueueEntry>();
        /// <summary>
        /// Uid of the last successful download; Guid.Empty means manufacturer records are ignored.
        /// </summary>
        Guid m_lastDownload;
        /// <summary>
        /// The entry currently handed to the ASTM layer; non-null blocks the send thread from
        /// starting another.
        /// </summary>
        VarMutex<DSXQueueEntry> vmMsg = new VarMutex<DSXQueueEntry>();

        public QuaritoDSX(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // Queue file is "<ModuleName>-queue.db" in the configured database directory.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, System.IO.Path.Combine(ConfigDbBase<ConfigDb>.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        protected override void InitializeTranslator()
        {
            // Loads the persisted orders before the ASTM layer and the send thread start, so a
            // query arriving right away can see them.
            m_RoutedMsgBuffer.ReadFromDisk();

            m_AstmImpl.Initialize(this);
            vmMsg.Value = null;
            m_lastDownload = Guid.Empty;
            // The send thread starts last, after vmMsg and m_lastDownload are reset.
            m_ThreadToDevice = ThreadProcImpl.CreateThread("OutFrameQue-" + ModuleName, ToDeviceQueProc);
        }

        protected override void DestroyTranslator()
        {
            try
            {
                this.LinkState = eLinkState.DESTROYING;

                if (m_ThreadToDevice != null)
                {
                    // Stop then WaitForExit makes sure the polling loop has ended before the ASTM
                    // layer is destroyed underneath it.
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit();
                }

                m_AstmImpl.Destroy();
            }
            finally
            {
                // Runs even if stopping or destroying throws, so the link always ends up reported
                // as OFFLINE.
                this.LinkState = eLinkState.OFFLINE;
            }
        }

        void IAstm1381Callback.OnAstmMessageSent(xAstmStorage storage_)
        {
            try
            {
                // With no entry in flight there is nothing to settle, so a stray send notification
                // changes no state.
                if (vmMsg.Value != null)
                {
                    uploads4Mfg.Clear();
                    m_DeviceMsgQue.Remove(vmMsg.Value);
                    foreach (var up in uploads)
                    {
                        SendStatusMessage(up.MessageUid, kvStatusCode.kStatus_OperationCompleted, "Downloaded To DSX Instrument", 0);
                        uploads4Mfg.Add(up);
                        // Removing from the disk buffer keeps these orders out of any later query.
                        m_RoutedMsgBuffer.Remove(up);
                    }
                    uploads.Clear();
                    // Records the download so manufacturer records that arrive later are matched
                    // against uploads4Mfg.
                    m_lastDownload = vmMsg.Value.MessageUid;
                    vmMsg.Value = null;
                }

            }
            catch (Exception ex)
            {
                m_log.Error(ex.StackTrace);
            }
        }

        void IAstm1381Callback.OnAstmMessageFail(xAstmStorage storage_)
        {
            try
            {
                if (vmMsg.Value != null)
                {
                    // Failed orders are also dropped from the disk buffer, so a later query does
                    // not offer them again.
                    m_DeviceMsgQue.Remove(vmMsg.Value);
                    foreach (var up in uploads)
                    {
                        this.SendStatusMessage(up.MessageUid, kvStatusCode.kStatus_OperationInvalid, "Downloaded Failed To DSX Instrument", 0);
                        m_RoutedMsgBuffer.Remove(up);
                    }
                    uploads.Clear();
                    vmMsg.Value = null;
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.StackTrace);
            }
        }

        void IAstm1381Callback.OnAstmMessageReceived(xAstmStorage storage_)
        {
            var query = storage_.Header.Queries.FirstOrDefault();
            var mfgInfors = storage_.Header.MfrInfos;
            bool requestDownload = false;

            // Manufacturer records are treated as error reports for the last download and end the
            // handling of this message.
            if (mfgInfors.Count > 0)
            {
                // No successful download since the last report means there is nothing to match
                // against.
                if (m_lastDownload == Guid.Empty)
                    return;
                string msg = string.Empty;

                try
                {
                    foreach (var minfo in mfgInfors)
                    {
                        var arr = minfo.Contents.Split(storage_.FieldDelimiter).ToList();
                        // Each record needs at least four fields: error code, sample, assay name
                        // and error text. For example, contents "E1|S100|GLU|Clot" with '|' as the
                        // field delimiter yield code E1 for sample S100.
                        if (arr.Count < 4)
                            continue;

                        msg = "Error Code: " + arr[0] +
                            " Sample: " + arr[1] + Environment.NewLine +
                            "Assay Name: " + arr[2] + Environment.NewLine +
                            "Error: " + arr[3];
                        // Matches on the first specimen id of the first order of the first patient
                        // of each downloaded entry, with whitespace trimmed on both sides.
                        var dloadMsg = uploads4Mfg.Find(qe => qe.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds[0].Trim() == arr[1].Trim());
                        if (dloadMsg != null)
                        {
                            SendStatusMessage(dloadMsg.MessageUid, kvStatusCode.kStatus_OperationInvalid, msg, 0);
                        }
                    }
                    // An exception in the loop skips these two lines, leaving the previous
                    // download still open for matching.
                    uploads4Mfg.Clear();
                    m_lastDownload = Guid.Empty;
                }
                catch (Exception ex)
                {
                    m_log.Error(ex.StackTrace);
                }

                return;
            }

            // A query asks for downloads; any other message without manufacturer records is
            // handled as results.
            if (query != null)
            {
                try
                {
                    // Nothing is queued when no orders are pending, so the instrument gets no
                    // reply to its query.
                    var uploadMsgs = xAstmUtil.makeQueueList(m_RoutedMsgBuffer);
                    if (uploadMsgs.Count > 0)
                    {
                        DSXQueueEntry outMessage = new DSXQueueEntry();
                        xAstmStorage newStorage = uploadMsgs[0].Storage;
                        xAstmStorage newStorage2 = new xAstmStorage();
                        xAstmHeader newHeader = new xAstmHeader(newStorage2);
                        // The combined download reuses the first pending order's header, cloned
                        // into the new storage with its patients removed.
                        newHeader = (xAstmHeader)newStorage.Header.Clone(newStorage2);
                        newHeader.Patients.Clear();
                        newStorage2.Header = newHeader;

                        // "ALL" is matched case-insensitively and merges every pending order into
                        // one download.
                        if (query.f03_StartingRangeId.c01_PatientId.ToUpper() == "ALL")
                        {
                            foreach (var up in uploadMsgs)
                            {
                                uploads.Add(up);
                                // Only the first patient of each pending order is copied into the
                                // combined storage.
                                var np = (xAstmPatient)up.Storage.Header.Patients[0].Clone(newStorage2);
                                newHeader.Patients.Add(np);
                                outMessage.MessagesUids.Add(up.MessageUid);
                            }
                            outMessage.ContainerXwmType = typeof(DSXQueueEntry).AssemblyQualifiedName;
                            outMessage.Storage = newStorage2;
                            outMessage.MessageUid = Guid.NewGuid();

                            m_DeviceMsgQue.Add(outMessage);
                        }
                        else // patientId, we need to evaluate all test queried and combine requested tests in one download
                        {
                            // Looks up a single pending order for the queried patient id; if none
                            // is found, nothing is queued.
                            var ppq = xAstmUtil.makeQueue(query.f03_StartingRangeId.c01_PatientId, m_RoutedMsgBuffer);
                            if (ppq != null)
                            {
                                var dsxMsg = new DSXQueueEntry() { 
                                    MessageUid = Guid.NewGuid(), 
                                    ContainerXwmType = typeof(DSXQueueEntry).AssemblyQualifiedName,
                                    Storage = ppq.Storage
                                };

                                dsxMsg.MessagesUids.Add(ppq.MessageUid);
                                uploads.Add(ppq);

                                m_DeviceMsgQue.Add(dsxMsg);
                                requestDownload = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_log.Error(ex.StackTrace);
                }
            }
            else
            {

                try
                {
                    // Rewrites each order in the results before forwarding them; orders without
                    // results stay in the message but are logged.
                    foreach (var pat in storage_.Header.Patients)
                        foreach (var order in pat.Orders)
                        {
                            order.f12_ActionCode = "N"; //do not exptect result ack
                            order.f16_SpecimenDescriptor.c01_SpecimenType = string.Empty;
                            order.f26_RecordType = "O";
                            if (order.Results.Count == 0)
                            {
                                m_log.Error("Sample received with no results: " + order.f03_SpecimenIds[0]);
                                continue;
                            }

                            foreach (var result in order.Results)
                            {
                                if (result.f07_ResultAbnormal[0] != string.Empty && result.f07_ResultAbnormal[0] != "FR") //abnormal and normal, for flags only "FR"
                                {
                                    // A flag "H" turns test code "GLU" into "GLU-H", so the flag
                                    // travels inside the test code.
                                    result.f03_TestIds[0].c04_TestCode = result.f03_TestIds[0].c04_TestCode + "-" + result.f07_ResultAbnormal[0];
                                }


                            }
                        }



                    PacketBuffer pb = new PacketBuffer();
                    xwmResults bm = new xwmResults();

                    bm.MessageUid = Guid.NewGuid();
                    bm.SendingEntityUidType = kvKey.ENGINE;
                    bm.SendingEntityUid = ConfigDbBase<ConfigDb>.Instance.EngineUid;
                    bm.RecipientEntityUidType = kvKey.DATASERVER;
                    bm.RecipientEntityUid = Guid.Empty;
                    bm.SourceDeviceUid = ModuleUid;
                    bm.BlobType = kvKey.ASTM;
                    // Copies only the bytes actually written to the packet buffer into the blob.
                    bm.BinaryBlob = storage_.Serialize(pb).GetRangeCopy(0, pb.Length);

                    // The blob's own recipient uid is empty; delivery relies on the routed
                    // message's data server uid.
                    PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDbBase<ConfigDb>.Instance.QuaritoDataServerUid, bm));
                }
                catch (Exception ex)
                {
                    m_log.Error(ex.StackTrace);
                }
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

        void IAstm1381Callback.SendToDevice(eAstmControlChar val_)
        {
            // Both SendToDevice overloads write to the resource recorded when it opened; before
            // that, or after it closes, the uid is Guid.Empty.
            WriteDataToConnector(m_ResourceUid, val_);
        }

        void IAstm1381Callback.SendToDevice(Guid frameUid_, PacketBuffer pb_)
        {
            WriteDataToConnector(m_ResourceUid, frameUid_, pb_);
        }

        private void ConnectToResource()
        {
            this.LinkState = eLinkState.CONNECTING;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            // Later writes from the ASTM layer go to this resource uid.
            m_ResourceUid = xm_.ResourceUid;
            this.LinkState = eLinkState.CONNECTED;
            // Enables the ASTM sender; the send thread also waits for CONNECTED before it dequeues
            // anything.
            m_AstmImpl.AstmLinkState = eAstmLinkState.SENDER_ASTM_ENABLED;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            // Only the resource uid is cleared here; link and ASTM states are left as they were.
            m_ResourceUid = Guid.Empty;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            m_AstmImpl.HandleNewData(xm_.Data);
        }

        private void HandleMessage(xmError xm_)
        {
            // Transport errors change the link state locally; all other errors are forwarded to
            // the parent.
            if (xm_ is xmTransportError)
            {
                xmTransportError xme = xm_ as xmTransportError;
                switch (xme.TransportError)
                {
                    case eTransportError.CONNECT_FAILED:
                        this.LinkState = eLinkState.OFFLINE;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.SENDER_ASTM_DISABLED;
                        // A failed connect is retried at once by posting another open request.
                        this.ConnectToResource();
                        break;

                    // A lost connection goes offline without reconnecting here; transport errors
                    // of any other kind are ignored.
                    case eTransportError.CONNECTION_LOST:
                        this.LinkState = eLinkState.OFFLINE;
                        m_AstmImpl.AstmLinkState = eAstmLinkState.SENDER_ASTM_DISABLED;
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
            // The dynamic cast picks the HandleMessage overload by the message's runtime type; a
            // type with no matching overload makes the runtime binder throw.
            HandleMessage((dynamic)xm_);
        }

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
                DeviceType = kvDeviceType.DSx,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            PostToParent(xm);
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder xm = xm_.xwmMessage as xwmOrder;
                // Orders carry ASTM storage as a serialized blob; one that cannot be deserialized
                // is logged and dropped.
                var pb = new PacketBuffer(xm.BinaryBlob, false);

                var storage = new xAstmStorage();
                if (!storage.Deserialize(pb))
                {
                    m_log.Error("Unable to deserilize ASTM from " + xm.GetType() + ", " + xm.MessageUid);
                    return;
                }

                xAstmQueueEntry messageRoute = new xAstmQueueEntry
                {
                    ContainerXwmType = xm.GetType().AssemblyQualifiedName,
                    MessageUid = xm.MessageUid,
                    Storage = storage
                };

                // The three download modes all just buffer the order, since downloads start only
                // from an instrument query. Any value not listed falls through, so the order is
                // neither buffered nor answered.
                switch (m_params["download_type"])
                {
                    case "QueryBased":
                        m_RoutedMsgBuffer.Add(messageRoute);
                        break;
                    case "Auto": //all samples are downloaded per Instrument Configuration
                        m_RoutedMsgBuffer.Add(messageRoute);
                        break;
                    case "Manual": //solo the Instrument can request for samples for analysis
                        m_RoutedMsgBuffer.Add(messageRoute);
                        break;
                    case "UploadOnly": //no orders are downloaded to the Instrument
                        // The order is rejected with a status and never stored.
                        SendStatusMessage(messageRoute.MessageUid, kvStatusCode.kStatus_OperationInvalid, "Instrument set for No Download", 0);
                        break;
                }
            }
        }


        void ProcessDeviceQue()
        {
            // Peek leaves the entry queued; it is removed only by the send or fail callback.
            var outM = m_DeviceMsgQue.Peek();
            if (outM == null)
                return;

            // Marks the entry as in flight before sending, so the polling loop will not pick up
            // another.
            vmMsg.Value = outM;

            // Works on a clone, so the queued entry keeps its original shape.
            var proMsg = outM.Storage.Clone();
            proMsg.Header.f13_Version = "1";  //don't ackknowledge
            proMsg.Header.f12_ProcessingID = string.Empty;   //only 1 Devices, otherwise it will wont process
            proMsg.Header.f05_SenderId.Add("DSX-1DXC2422");
            proMsg.Header.Patients.Clear();
            proMsg.Terminator = (xAstmTerminator)outM.Storage.Terminator.Clone(outM.Storage);
            proMsg.Terminator.f03_TerminationCode = "N";

            int patSeqNr = 1;
            int ordSeqNr = 1;
            foreach (var pat in outM.Storage.Header.Patients)
            {
                var patInfo = new xAstmPatient(proMsg);
                patInfo.f02_SequenceNr = patSeqNr++;
                patInfo.f03_PracticeId = pat.f03_PracticeId;
                patInfo.f04_LabId = string.Empty;
                patInfo.f05_SSN = string.Empty;
                // First and last names are joined into the last-name component.
                patInfo.f06_Patient = new xAstmPatientInfo(proMsg) { c01_LastName = pat.f06_Patient.c01_LastName + " " + pat.f06_Patient.c02_FirstName };
                proMsg.Header.Patients.Add(patInfo);

                // Order sequence numbers restart for each patient, and each test becomes its own
                // order. Two patients with tests A and B, then C, give patients 1 and 2 with
                // orders 1, 2 and 1.
                ordSeqNr = 1;
                foreach (var order in pat.Orders)
                    foreach (var test in order.f05_TestIds)
                    {
                        var ordInfo = new xAstmOrder(proMsg);
                        ordInfo.f02_SequenceNr = ordSeqNr++;
                        ordInfo.f03_SpecimenIds.Add(order.f03_SpecimenIds[0]);
                        // The patient's lab id ends up as the specimen id of its last order.
                        patInfo.f04_LabId = order.f03_SpecimenIds[0];
                        ordInfo.f05_TestIds.Add(test);
                        patInfo.Orders.Add(ordInfo);
                    }
            }

            // The outcome arrives later through OnAstmMessageSent or OnAstmMessageFail.
            m_AstmImpl.QueMessageToDevice(proMsg);
        }

        void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                // The 100 ms wait serves as both the polling interval and the exit check.
                if (exitEvent_.WaitOne(100) == true)
                    break;

                if (this.LinkState == eLinkState.CONNECTED)
                {
                    // Sends one entry at a time: a new one starts only after a callback has
                    // cleared vmMsg.
                    if (!m_DeviceMsgQue.isEmpty && vmMsg.Value == null)
                    {
                        ProcessDeviceQue();
                    }
                }
            }
        } 
    }
}
