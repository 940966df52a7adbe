/*
 * Drives the conversation with an analyzer over a connector resource. A timer repeatedly asks the
 * device for a report. The reply bytes are collected until an end marker and handed to a worker
 * thread, which turns them into an ASTM result message for the parent. Orders routed in from the
 * host are encoded into fixed-width frames, kept both on disk and in memory, and sent by a second
 * worker thread. A single line state decides how each incoming packet is read, and a lock
 * arbitrates when the report poll and the send loop both try to claim an idle line. vmGuid marks
 * the order awaiting the device's reply, and every timeout returns the line to Idle and restarts
 * the report poll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using prineTia.Framework;

namespace prineTia.Translator.Envoy500
{
    /// <summary>
    /// Acts both as the translator and as its own IEnvoyCallBack, because InitializeTranslator
    /// passes this for both roles; calls through m_cb and m_trans therefore land back in this
    /// class.
    /// </summary>
    public class QuaritoEnvoy500 : xTranslatorBase, IEnvoyCallBack
    {
        /// <summary>
        /// Index of the test being parsed in OnCompleteMessage, logged by its outer catch to show
        /// which entry failed.
        /// </summary>
        private int dbg_idx;
        /// <summary>
        /// Step counter written to the debug log while parsing; it is reset to zero for each test.
        /// </summary>
        private int dbg_LineNo;
        /// <summary>
        /// Text of the statement being executed in OnCompleteMessage, logged by the outer catch
        /// together with dbg_idx.
        /// </summary>
        private string dbg_Line = "TestCode";

        private IEnvoyCallBack m_cb = null;
        public EnvoyTimerBox m_TimerBox = new EnvoyTimerBox();
        xTranslatorBase m_trans = null;
        /// <summary>
        /// Accumulates the bytes of one device report; a fresh buffer replaces it each time the
        /// device acknowledges a report request.
        /// </summary>
        PacketBuffer m_pb = null;

        ThreadProcImpl m_ThreadFromDevice = null;
        ThreadProcImpl m_ThreadToDevice = null;
        /// <summary>
        /// Complete reports waiting to be parsed; HandleNewData adds one on EOT and
        /// FromDeviceQueProc drains them.
        /// </summary>
        SyncList<PacketBuffer> m_FramesFromDevice = new SyncList<PacketBuffer>();

        /// <summary>
        /// Reason texts indexed by the error code byte the device returns when it rejects an order;
        /// GetEnvoyErrorText guards the index, and the empty entries yield an empty reason.
        /// </summary>
        private string[] EnvoyError =
        {
            "",
            "Check-Sum",
            "Unknown Command",
            "Routine/STAT field",
            "Serum/Urine field",
            "Clone Yes/No field",
            "Cup Position",
            "Number of Analysis field",
            "Wrong Number of tests",
            "Position already in execution",
            "Cloning impossible",
            "Code duplicated",
            "One or more analysis not present in the analyzer",
            "One or more analysis not present in the current plate",
            "Too many analysis for the patient",
            "",
            "",
            "",
            "No Patient to repeat",
            "The serum field in the patient to be repeated is different from the memorized one",
            "Patient to be repeated but list is already full",
            "Patient to be repeated but the list is different",
            "Assigned Position already in use",
            "Already existing or performed patient, is not a clone and belongs to a supplementary (extra) list",
            "Already performed patient but no repetitions or clones are active"
        };

        public PacketBuffer Buffer = new PacketBuffer();
        /// <summary>
        /// Volatile because the data handler, the timer handlers and both worker threads all read
        /// and write it.
        /// </summary>
        private volatile eEnvoyLineState m_EnvoyLineState;

        /// <summary>
        /// Orders waiting to be sent, in arrival order; the head entry is sent and stays in the
        /// list until the device answers.
        /// </summary>
        SyncList<EnvoyQueEntry> m_ToDeviceMsgQue = new SyncList<EnvoyQueEntry>();
        /// <summary>
        /// Disk-backed copy of every queued order, reloaded into m_ToDeviceMsgQue at start;
        /// removeFromQueues drops an entry from both lists together.
        /// </summary>
        DiskBackedSyncList<EnvoyQueEntry> m_RoutedMsgBuffer = null;

        /// <summary>
        /// Uid of the order sent and awaiting the device's reply. Guid.Empty means no reply is
        /// outstanding, and ToDeviceQueProc requires that before starting another send.
        /// </summary>
        VarMutex<Guid> vmGuid = new VarMutex<Guid>();
        /// <summary>
        /// Taken by the report poll and by the send loop's Idle branch so that only one of them can
        /// claim an idle line.
        /// </summary>
        private readonly object m_LineLock = new object();
        /// <summary>
        /// Resource handle set when the connection opens and cleared when it closes; every write is
        /// addressed to it through ProvideResourceUid.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;

        void IEnvoyCallBack.OnCompleteMessageSent()
        {
        }

        Guid IEnvoyCallBack.ProvideResourceUid()
        {
            return m_ResourceUid;
        }

        /// <summary>
        /// Parses one complete report into an ASTM store holding one patient, with one order per
        /// test; all orders carry the same specimen id, and each has one test id and one result.
        /// Layout read here: bytes 0–14 are the specimen id, byte 16 is the specimen type flag,
        /// bytes 17–19 are the test count, and each test then takes 11 bytes from byte 20 (a 4-byte
        /// code, then a 7-byte value).
        /// </summary>
        void IEnvoyCallBack.OnCompleteMessage(PacketBuffer pb_)
        {
            // Every exception, including those rethrown by the inner catches, ends in the outer
            // catch, which logs it and swallows it. The frame is then dropped and the worker
            // thread keeps running.
            try
            {

                xAstmStorage store = new xAstmStorage();
                store.Header.f05_SenderId.Add(m_module.module_name);
                store.Header.f12_ProcessingID = "P";
                store.Header.f14_Timestamp = DateTime.Now;

                xAstmPatient patient = new xAstmPatient(store);
                patient.f02_SequenceNr = 1;
                patient.f36x_PatientType = "00";

                store.Header.Patients.Add(patient);
                int seq = 1;

                string PacketString = string.Empty;
                try
                {
                    PacketString = PacketEncoding.GetString(pb_.GetRangeCopy(0, pb_.Length));
                }
                catch (Exception e)
                {
                    m_log.Error($"Exception: [1]{e.Message}\n{e.StackTrace}\n");
                    throw;
                }

                m_log.Debug(string.Format("Packet Buffer: "));
                m_log.Debug(PacketString);

                int testCount = 0;
                try
                {
                    // Example: the characters '003' give three tests. A non-numeric count makes
                    // Convert.ToInt32 throw FormatException, which drops the whole frame.
                    testCount = Convert.ToInt32(PacketEncoding.GetString(pb_.GetRangeCopy(17, 3)));
                    m_log.Debug("Test Count this Packet = " + testCount.ToString());

                }
                catch (Exception e)
                {
                    m_log.Error($"Exception: [1]{e.Message}\n{e.StackTrace}\n");
                    throw;
                }
                // Test idx has its code at 20 + idx*11 and its value at 24 + idx*11; for example,
                // idx 2 reads the code from bytes 42–45 and the value from bytes 46–52.
                for (int idx = 0; idx < testCount; idx++)
                {
                    dbg_LineNo = 0;
                    m_log.Debug("LineNo: " + dbg_LineNo++.ToString()+"IDX = "+idx.ToString());
                    dbg_idx = idx;
                    var order = new xAstmOrder(store);
                    m_log.Debug("LineNo:" + dbg_LineNo++.ToString());
                    // The specimen id is read again from the same first 15 bytes for every test.
                    byte[] barcodeBytes = pb_.GetRangeCopy(0, 15);
                    m_log.Debug("LineNo:" + dbg_LineNo++.ToString());
                    // Leading zeros are trimmed first, then leading spaces, so '0000  12' becomes
                    // '  12' and then '12'.
                    string barcode = PacketEncoding.GetString(barcodeBytes).TrimStart(new char[] { '0' });
                    barcode = barcode.TrimStart(new char[] { ' ' });


                    order.f02_SequenceNr = seq++;
                    order.f03_SpecimenIds.Add(barcode);
                    m_log.Debug("LineNo:" + dbg_LineNo++.ToString());
                    try
                    {
                        // The flag byte at offset 16 selects serum when it equals 83; any other
                        // value is recorded as urine.
                        if (pb_.GetRangeCopy(16, 1)[0] == 83)
                        {
                            order.f16_SpecimenDescriptor.c01_SpecimenType = "SRM";
                        }
                        else
                        {
                            order.f16_SpecimenDescriptor.c01_SpecimenType = "URN";
                        }
                    }
                    catch (Exception e)
                    {
                        m_log.Error($"Exception: [1]{e.Message}\n{e.StackTrace}\n");
                        throw;
                    }
                    order.f26_RecordType = "F";
                    order.f23_ResultsReportTimestamp = DateTime.Now;
                    var testInfo = new xAstmTestInfo(store);
                    try
                    {
                        m_log.Debug("LineNo:" + dbg_LineNo++.ToString());
                        dbg_Line = "testinfo.c04_TestCode = PacketEncoding.GetString(pb_.GetRangeCopy(20 + (idx * 11), 4)).Trim();";
                        testInfo.c04_TestCode = PacketEncoding.GetString(pb_.GetRangeCopy(20 + (idx * 11), 4)).Trim();
                        order.f05_TestIds.Add(testInfo);
                        patient.Orders.Add(order);
                    }
                    catch (Exception e)
                    {
                        m_log.Error(string.Format("Exception: [1]{0}\n{1}\n", e.Message, e.StackTrace));
                        throw;
                    }
                    // The result gets its own test info instance, carrying the same code as the
                    // order's.
                    var result = new xAstmResult(store);
                    result.f02_SequenceNr = 1;
                    m_log.Debug("LineNo:" + dbg_LineNo++.ToString());
                    testInfo = new xAstmTestInfo(store);
                    try
                    {
                        dbg_Line = "testinfo.c04_TestCode = PacketEncoding.GetString(pb_.GetRangeCopy(20 + (idx * 11), 4)).Trim();";
                        testInfo.c04_TestCode = PacketEncoding.GetString(pb_.GetRangeCopy(20 + (idx * 11), 4)).Trim();
                        m_log.Debug("LineNo:" + dbg_LineNo++.ToString());
                        result.f03_TestIds.Add(testInfo);
                    }
                    catch (Exception e)
                    {
                        m_log.Error(string.Format("Exception: [1]{0}\n{1}\n", e.Message, e.StackTrace));
                        throw;
                    }



                    try
                    {
                        dbg_Line = "result.f04_ResulValues.Add(PacketEncoding.GetString(pb_.GetRangeCopy(24 + (idx * 11), 7)).Trim());";
                        result.f04_ResulValues.Add(PacketEncoding.GetString(pb_.GetRangeCopy(24 + (idx * 11), 7)).Trim());
                        m_log.Debug("LineNo:" + dbg_LineNo++.ToString());
                        result.f09_ResultStatus = "F";
                        result.f12_StartedTimestamp = DateTime.Now;
                        result.f13_CompletedTimestamp = DateTime.Now;
                        order.Results.Add(result);
                    }
                    catch (Exception e)
                    {
                        m_log.Error(string.Format("Exception: [1]{0}\n{1}\n", e.Message, e.StackTrace));
                        throw;
                    }

                    try
                    {
                        PacketString = PacketEncoding.GetString(pb_.GetRangeCopy(0, pb_.Length));
                        m_log.Debug(string.Format("Packet Buffer: "));
                        m_log.Debug(PacketString);
                    }
                    catch (Exception e)
                    {
                        m_log.Error($"Exception: [1]{e.Message}\n{e.StackTrace}\n");
                        throw;
                    }
                }

                // store.Serialize writes into pb, and only its written Length bytes are copied
                // into the blob.
                PacketBuffer pb = new PacketBuffer();
                m_log.Debug("Creating xwmResults:");
                var AstmResult_Event = new xwmResults()
                {
                    MessageUid = Guid.NewGuid(),
                    SendingEntityUidType = kvKey.kvkEngineUid,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.kvkClusterUid,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = this.ModuleUid,
                    BlobType = kvKey.kvkASTM_Event,
                    BinaryBlob = store.Serialize(pb).GetRangeCopy(0, pb.Length)
                };

                m_log.Debug("Costing to Parent:");
                // Routes the results event from this module to the data server whose uid ConfigDb
                // holds.
                PostToParent(new xmRoutedWireMessage(this.ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, AstmResult_Event));

            }
            catch (Exception e)
            {
                m_log.Error($"Exception: {e.Message}\n{e.StackTrace}\n");
                m_log.Error("Index Processing: "+dbg_idx);
                m_log.Error("Line: "+dbg_Line);
            }
        }

        public QuaritoEnvoy500(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
            // The queue file sits in the database directory and is named after the module, so each
            // module instance keeps its own pending orders.
            m_RoutedMsgBuffer = new DiskBackedSyncList<EnvoyQueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));

        }


        /// <summary>
        /// Attaches the timer handlers and creates the worker threads, reloads persisted orders
        /// into the send queue, and clears any outstanding uid. The report poll starts last, so its
        /// timeout finds the handlers already attached.
        /// </summary>
        protected override void InitializeTranslator()
        {
            Initialize(this, this, m_params);
            m_RoutedMsgBuffer.ReadFromDisk();
            // Every entry added in HandleMessage(xmRoutedWireMessage) stores this same type name,
            // so the filter selects the order entries written there.
            List<EnvoyQueEntry> msgs = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(EnvoyQueEntry).AssemblyQualifiedName);
            Log.Debug1("Preparing " + msgs.Count + " que entries for Host Results");
            foreach (EnvoyQueEntry eqe in msgs)
            {
                m_ToDeviceMsgQue.Add(eqe);
            }
            vmGuid.Value = Guid.Empty;
            m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
        }

        /// <summary>
        /// Marks the link Initialized and asks the connector to open the resource; the
        /// xmResourceOpen reply then moves the link to Open.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.Initialized;
            this.m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }
        /// <summary>
        /// Signals both threads to stop and detaches the timer handlers before destroying the timer
        /// box, then waits for the threads without a limit. LinkState ends Closed even if one of
        /// these steps throws.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                this.LinkState = eLinkState.TearDownInProgress;

                this.m_ThreadFromDevice.Stop();
                this.m_ThreadToDevice.Stop();

                m_TimerBox.ReportRequestTimeOut -= Handle_ReportRequestTimeout;
                m_TimerBox.Wait4AckTimeOut -= Handle_Wait4AckTimeOut;
                m_TimerBox.Wait4ResponseTimeOut -= Handle_Wait4ResponseTimeOut;
                m_TimerBox.Wait4ReportTimeOut -= Handle_Wait4ReportTimeOut;
                m_TimerBox.Destroy();

                this.m_ThreadFromDevice.WaitForExit(-1);
                this.m_ThreadToDevice.WaitForExit(-1);
            }
            finally
            {
                this.LinkState = eLinkState.Closed;
            }
        }

        /// <summary>
        /// Stores the resource handle used by all writes; ToDeviceQueProc sends nothing until
        /// LinkState is Open.
        /// </summary>
        void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            this.LinkState = eLinkState.Open;

        }

        void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.Closed;
        }

        void HandleMessage(xmDataAvailable xm_)
        {
            HandleNewData(xm_.Data);
        }

        /// <summary>
        /// A shutdown closes the link and forgets the outstanding order, while a failed connect
        /// closes the link and retries at once. Other transport errors are ignored, and
        /// non-transport errors are passed to the parent.
        /// </summary>
        void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError err = xm_ as xmTransportError;
                switch (err.TransportError)
                {
                    case eTransportError.ShutDown:
                        this.LinkState = eLinkState.Closed;
                        vmGuid.Value = Guid.Empty;
                        break;
                    case eTransportError.ConnectFailure:
                        this.LinkState = eLinkState.Closed;
                        this.ConnectToResource();
                        break;
                }
            }
            else
            {
                PostToParent(xm_);
            }
        }

        /// <summary>
        /// Each change is logged, so the debug log traces the line's state transitions.
        /// </summary>
        public eEnvoyLineState EnvoyLineState
        {
            get { return this.m_EnvoyLineState; }
            set
            {
                this.m_EnvoyLineState = value;
                m_log.Debug2("EnvoyLineState transition: eEnvoyLineState." + this.m_EnvoyLineState.ToString());
            }
        }

        /// <summary>
        /// m_cb and m_trans both receive this instance. polling_period comes from the parameters
        /// with a default of 30, and a value that is not an integer makes Convert.ToInt32 throw.
        /// The thread names carry the module name.
        /// </summary>
        private void Initialize(xTranslatorBase translator_, IEnvoyCallBack cb_, xParamDictionary params_)
        {

            this.m_cb = cb_;
            this.m_trans = translator_;

            m_TimerBox.ReportRequestTimeOut += Handle_ReportRequestTimeout;
            m_TimerBox.Wait4AckTimeOut += Handle_Wait4AckTimeOut;
            m_TimerBox.Wait4ResponseTimeOut += Handle_Wait4ResponseTimeOut;
            m_TimerBox.Wait4ReportTimeOut += Handle_Wait4ReportTimeOut;

            string polling_period = string.Empty;
            if (params_.TryGetValue("polling_period", out polling_period))
            {
                m_TimerBox.polling_period = Convert.ToInt32(polling_period);
            }
            else
            {
                m_TimerBox.polling_period = 30;
            }

            m_TimerBox.Init();
            m_ThreadFromDevice = ThreadProcImpl.CreateThread("EnvoyInFrameQue-" + translator_.ModuleName, FromDeviceQueProc);
            m_ThreadToDevice = ThreadProcImpl.CreateThread("EnvoyOutFrameQue-" + translator_.ModuleName, ToDeviceQueProc);
        }

        /// <summary>
        /// Reads each incoming packet according to the line state; a packet arriving in Idle, Send
        /// or any other unlisted state is ignored.
        /// </summary>
        public void HandleNewData(PacketBuffer pb_)
        {

            switch (this.EnvoyLineState)
            {
                // Reply to a report request: an ACK sends the two-byte transfer request, starts a
                // new m_pb and waits for the report, while anything else returns the line to
                // polling.
                case eEnvoyLineState.StxOutr:
                    m_TimerBox.StopTimer(eEnvoyTimer.Wait4Ack);
                    if (pb_.ContainsControlChar(eAstmControlChar.CHR_ACK))
                    {
                        byte[] requestToTransfer = new byte[] { 82, 4 };
                        this.EnvoyLineState = eEnvoyLineState.Receive;
                        m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), Guid.Empty, requestToTransfer, requestToTransfer.Length, false);
                        m_pb = new PacketBuffer();
                        m_TimerBox.StartTimer(eEnvoyTimer.Wait4Report);
                    }
                    else
                    {
                        this.EnvoyLineState = eEnvoyLineState.Idle;
                        m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
                    }
                    break;
                // A NACK abandons the report. Otherwise bytes accumulate in m_pb until a packet
                // containing EOT arrives; that packet is appended first, so the queued frame
                // includes it.
                case eEnvoyLineState.Receive:

                    if (pb_.ContainsControlChar(eAstmControlChar.CHR_NACK))
                    {
                        m_TimerBox.StopTimer(eEnvoyTimer.Wait4Report);
                        this.EnvoyLineState = eEnvoyLineState.Idle;
                        m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
                        break;
                    }

                    m_pb.Write(pb_, 0, pb_.Length);
                    if (pb_.ContainsControlChar(eAstmControlChar.CHR_EOT))
                    {
                        m_TimerBox.StopTimer(eEnvoyTimer.Wait4Report);
                        m_FramesFromDevice.Add(m_pb);
                        this.EnvoyLineState = eEnvoyLineState.Idle;
                        m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
                        break;
                    }
                    break;

                // Reply to the STX that opens an order download; an ACK lets ToDeviceQueProc write
                // the queued frame on its next tick.
                case eEnvoyLineState.StxOutd:
                    m_TimerBox.StopTimer(eEnvoyTimer.Wait4Ack);
                    if (pb_.ContainsControlChar(eAstmControlChar.CHR_ACK))
                    {
                        this.EnvoyLineState = eEnvoyLineState.Send;
                    }
                    else
                    {
                        this.EnvoyLineState = eEnvoyLineState.Idle;
                        m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
                        m_log.Error("Unexpected Data Received while waiting for an Ack");
                    }
                    break;

                // Reply to a sent order: any 'Y' in the packet means accepted. Otherwise the order
                // was rejected, and the reason code is byte 1, or the first byte of the next
                // packet (handled under DwnLoadNak) when this packet is shorter than two bytes.
                // Either outcome reports a status for vmGuid and removes the order from both
                // queues.
                case eEnvoyLineState.Cksum:
                    m_TimerBox.StopTimer(eEnvoyTimer.Wait4Response);
                    if (pb_.GetPatternPosition('Y') < 0)
                    {
                        m_log.Debug("Envoy NAK to Download of sample request.");
                        if (pb_.Length < 2)
                        {
                            this.EnvoyLineState = eEnvoyLineState.DwnLoadNak;
                            m_TimerBox.StartTimer(eEnvoyTimer.Wait4Response);
                            break;
                        }

                        // Example: a reply whose second byte is 1 logs 'Check-Sum'; a code beyond
                        // the table logs 'Unknown error code' followed by the number.
                        byte[] NackResp = pb_.GetRangeCopy(1, 1);
                        int err = (int)NackResp[0];
                        m_log.Debug("Nak Reason = " + GetEnvoyErrorText(err));
                        this.SendStatusMessage(vmGuid.Value, kvStatusCode.kvscTranslatorMessageError, GetEnvoyErrorText(err));
                        removeFromQueues(vmGuid.Value, QueueId.Both);
                        this.EnvoyLineState = eEnvoyLineState.Idle;
                        m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
                        break;
                    }
                    this.SendStatusMessage(vmGuid.Value, kvStatusCode.kvscCommandComplete, string.Empty);
                    removeFromQueues(vmGuid.Value, QueueId.Both);
                    this.EnvoyLineState = eEnvoyLineState.Idle;
                    m_cb.OnCompleteMessageSent();
                    m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
                    break;

                case eEnvoyLineState.DwnLoadNak:
                    {
                        m_TimerBox.StopTimer(eEnvoyTimer.Wait4Response);
                        byte[] nakResp = pb_.GetRangeCopy(0, 1);
                        int err = (int)nakResp[0];
                        m_log.Debug("Nak Reason = " + GetEnvoyErrorText(err));
                        this.SendStatusMessage(vmGuid.Value, kvStatusCode.kvscTranslatorMessageError, GetEnvoyErrorText(err));
                        removeFromQueues(vmGuid.Value, QueueId.Both);
                        this.EnvoyLineState = eEnvoyLineState.Idle;
                        m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
                        break;
                    }
            }

        }

        /// <summary>
        /// Leaves the order in both queues but clears vmGuid, so ToDeviceQueProc starts sending the
        /// same head entry again on a later idle cycle.
        /// </summary>
        public void Handle_Wait4ResponseTimeOut(object sender, EventArgs e)
        {
            m_log.Error("No Checksum Acknowledgment Received after 5 seconds");
            vmGuid.Value = Guid.Empty;
            this.EnvoyLineState = eEnvoyLineState.Idle;
            m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
        }

        /// <summary>
        /// A partly collected report in m_pb is abandoned; the next acknowledged report request
        /// replaces the buffer.
        /// </summary>
        public void Handle_Wait4ReportTimeOut(object sender, EventArgs e)
        {
            m_log.Error("No Report Sent after 10 seconds:");
            this.EnvoyLineState = eEnvoyLineState.Idle;
            m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
        }

        public void Handle_Wait4AckTimeOut(object sender, EventArgs e)
        {
            m_log.Debug("Ack Receive Timeout");
            this.EnvoyLineState = eEnvoyLineState.Idle;
            m_TimerBox.StartTimer(eEnvoyTimer.ReportRequest);
        }

        /// <summary>
        /// Polls the device for a report by sending STX and waiting for its ACK. It does nothing
        /// while an order download holds the line in StxOutd, Send, Cksum or DwnLoadNak.
        /// </summary>
        public void Handle_ReportRequestTimeout(object sender, EventArgs e)
        {
            lock (m_LineLock)
            {
                if (this.EnvoyLineState == eEnvoyLineState.StxOutd || this.EnvoyLineState == eEnvoyLineState.Send || this.EnvoyLineState == eEnvoyLineState.Cksum || this.EnvoyLineState == eEnvoyLineState.DwnLoadNak) return;
                this.EnvoyLineState = eEnvoyLineState.StxOutr;
                m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.CHR_STX);
                m_TimerBox.StartTimer(eEnvoyTimer.Wait4Ack);
            }
        }

        /// <summary>
        /// Processing of frames received from the Envoy should be done on a separate thread.
        /// </summary>
        void FromDeviceQueProc(ManualResetEvent exitEvent_)
        {
            // Checks the exit event every 100 ms and passes each queued frame to OnCompleteMessage
            // through m_cb, one frame at a time.
            while (true)
            {
                if (exitEvent_.WaitOne(100)) break;
                PacketBuffer frame = m_FramesFromDevice.Peek();
                if (frame != null)
                {
                    m_FramesFromDevice.Next();
                    m_cb.OnCompleteMessage(frame);
                }
            }
        }

        /// <summary>
        /// Runs about once a second and acts only when the link is Open, an order is queued and
        /// none awaits a reply. From Idle it claims the line under m_LineLock, checking the state
        /// again because the report poll may have taken it, stops the poll and sends STX. Once the
        /// device's ACK moves the line to Send, the next tick writes the head order and waits for
        /// the reply.
        /// </summary>
        void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                if (exitEvent_.WaitOne(1000)) break;

                if (this.LinkState != eLinkState.Open) continue;
                if (m_ToDeviceMsgQue.isEmpty) continue;
                if (vmGuid.Value != Guid.Empty) continue;
                switch (EnvoyLineState)
                {
                    case eEnvoyLineState.Idle:
                        lock (m_LineLock)
                        {
                            if (this.EnvoyLineState != eEnvoyLineState.Idle) break;
                            m_TimerBox.StopTimer(eEnvoyTimer.ReportRequest);
                            this.EnvoyLineState = eEnvoyLineState.StxOutd;
                            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.CHR_STX);
                            m_TimerBox.StartTimer(eEnvoyTimer.Wait4Ack);
                        }
                        break;
                    case eEnvoyLineState.Send:
                        // Peek leaves the entry at the head of the queue; it is removed only when
                        // the device accepts or rejects it.
                        EnvoyQueEntry qm = m_ToDeviceMsgQue.Peek();
                        vmGuid.Value = qm.MessageUid;
                        byte[] buffer = PacketEncoding.GetBytes(qm.Storage);
                        m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), Guid.Empty, buffer, buffer.Length, false);
                        m_log.Debug("Data Sent to Envoy " + qm.Storage);
                        this.EnvoyLineState = eEnvoyLineState.Cksum;
                        m_TimerBox.StartTimer(eEnvoyTimer.Wait4Response);
                        break;
                }


            }

        }

        private string GetEnvoyErrorText(int err)
        {
            if (err >= 0 && err < EnvoyError.Length)
            {
                return EnvoyError[err];
            }
            return "Unknown error code " + err.ToString();
        }

        private enum QueueId
        {
            ToDevice,
            MsgBuffer,
            Both,
        }

        /// <summary>
        /// Removes only the first entry with the given uid from each selected list, then always
        /// clears vmGuid so the send loop can start the next order.
        /// </summary>
        void removeFromQueues(Guid msgUid, QueueId include)
        {
            if (include == QueueId.MsgBuffer || include == QueueId.Both)
            {
                List<EnvoyQueEntry> breList = m_RoutedMsgBuffer.Find(eqe => eqe.MessageUid == msgUid);
                foreach (var bre in breList)
                {
                    m_RoutedMsgBuffer.Remove(bre);
                    break;
                }
            }

            if (include == QueueId.ToDevice || include == QueueId.Both)
            {
                List<EnvoyQueEntry> breList = m_ToDeviceMsgQue.Find(eqe => eqe.MessageUid == msgUid);
                foreach (var bre in breList)
                {
                    m_ToDeviceMsgQue.Remove(bre);
                    break;
                }

            }
            vmGuid.Value = Guid.Empty;
        }


        /// <summary>
        /// Dispatches on the runtime type of the message, so each HandleMessage overload handles
        /// its own message class.
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable rxm = new xmDeviceInfoAvailable(this.ModuleUid);
            rxm.DevInfo = new DeviceInfo()
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.kvdtAnalyzer,
                DeviceName = this.ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(rxm);
        }

        /// <summary>
        /// Turns each order record of a routed xwmOrder into a fixed-width download frame and
        /// queues it both on disk and in memory; all frames from one xwmOrder share that message's
        /// uid. Messages that are not orders are ignored.
        /// </summary>
        void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder ordr = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb = new PacketBuffer(ordr.BinaryBlob, false);
                xAstmStorage store = new xAstmStorage();

                if (store.Deserialize(pb, true))
                {
                    foreach (xAstmPatient pat in store.Header.Patients)
                    {
                        foreach (xAstmOrder ordrRec in pat.Orders)
                        {
                            PacketBuffer packetBuffer = new PacketBuffer();
                            // The specimen id is left-padded with zeros to 15 characters, the same
                            // width as the id field the device's reports carry.
                            packetBuffer.WriteString(ordrRec.f03_SpecimenIds[0].PadLeft(15, '0'));
                            string priority = string.Empty;
                            // Only the first priority is used: host 'S' becomes 'R', and 'R' or
                            // anything else becomes 'T'. The same variable then carries the
                            // specimen type, 'U' for urine and 'S' otherwise.
                            switch (ordrRec.f06_Priorities[0])
                            {
                                case "R":
                                    priority = "T";
                                    break;
                                case "S":
                                    priority = "R";
                                    break;
                                default:
                                    priority = "T";
                                    break;
                            }

                            packetBuffer.WriteString(priority);

                            priority = "S";
                            if (ordrRec.f16_SpecimenDescriptor.c01_SpecimenType == "URN")
                            {
                                priority = "U";
                            }

                            packetBuffer.WriteString(priority);
                            packetBuffer.WriteString("N");
                            packetBuffer.WriteString("00");

                            // NA, K, CL and CO2 count together as one test; for example, GLU, NA
                            // and K give a count of 2, written as '02'.
                            int testcount = 0;
                            bool ion = false;
                            foreach (xAstmTestInfo testinfo in ordrRec.f05_TestIds)
                            {
                                string testName = testinfo.c04_TestCode.Trim().ToUpper();
                                if (testName == "NA" || testName == "K" || testName == "CL" || testName == "CO2")
                                {
                                    ion = true;
                                }
                                else
                                {
                                    testcount++;
                                }
                            }

                            if (ion) testcount++;

                            priority = string.Format("{0:00}", testcount);
                            packetBuffer.WriteString(priority);
                            ion = false;
                            // The second pass writes each code padded to four characters, with the
                            // ion tests replaced by a single 'ISE ' at the position of the first
                            // one; for example, GLU, NA and K write 'GLU ISE '.
                            foreach (xAstmTestInfo testinfo in ordrRec.f05_TestIds)
                            {
                                string testName = testinfo.c04_TestCode.PadRight(4);
                                string testNameUpper = testName.Trim().ToUpper();
                                if (testNameUpper == "NA" || testNameUpper == "K" || testNameUpper == "CL" || testNameUpper == "CO2")
                                {
                                    if (!ion)
                                    {
                                        packetBuffer.WriteString("ISE ");
                                        ion = true;
                                    }
                                }
                                else
                                {
                                    packetBuffer.WriteString(testName);
                                }
                            }
                            // The checksum covers every byte written so far and is written as
                            // three decimal digits: 7 becomes '007', and 255 stays '255'.
                            byte bytechecksum = xAstmUtil.ChecksumMod256(packetBuffer.RawUnsafeBuffer, 0, packetBuffer.Length);
                            int checksum = (int)bytechecksum;
                            packetBuffer.WriteString(checksum.ToString().PadLeft(3, '0'));

                            packetBuffer.Write((byte)eAstmControlChar.CHR_EOT);
                            // Storage holds the finished frame as a string, which ToDeviceQueProc
                            // converts back to bytes with PacketEncoding before writing.
                            var qe = new EnvoyQueEntry()
                            {
                                MessageUid = ordr.MessageUid,
                                ContainerXwmType = typeof(EnvoyQueEntry).AssemblyQualifiedName,
                                Storage = packetBuffer.GetRangeCopyAsString(0, packetBuffer.Length)
                            };
                            m_RoutedMsgBuffer.Add(qe);

                            m_ToDeviceMsgQue.Add(qe);
                        }
                    }
                }
                else
                {
                    m_log.Error("Unable to deserialize Header for Order Record");
                }
            }
        }
    }
}
