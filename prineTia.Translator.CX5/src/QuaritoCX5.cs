/*
 * Bridges an analyzer on a byte-level line protocol with the host's order and result messaging.
 * Incoming bytes from the connector go through HandleNewData, a state machine guarded by
 * m_lineLock, which checks checksums and hands each framed line to OnCompleteMessageReceived for
 * decoding. Result lines are gathered into m_resultMessage and, at end of cup, turned into ASTM
 * storage and posted upstream. Orders routed from the host are kept in a disk-backed buffer and in
 * m_DeviceMsgQue. Two polling threads move one order at a time into m_RecordQue and open an
 * outbound session when the line is idle. The state machine sends the record, and a later cup
 * return status frees the slot for the next order.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.CX5
{
    /// <summary>
    /// Implements ICX5CallBack itself, and InitializeTranslator passes this instance as both
    /// translator and callback, so line writes and decoded messages stay inside this class.
    /// </summary>
    public class QuaritoCX5 : xTranslatorBase, ICX5CallBack
    {
        private ICX5CallBack m_cb;
        private xTranslatorBase m_trans;
        private List<string> m_Messages;
        private PacketBuffer buffer = new PacketBuffer();
        private int m_outCount;

        /// <summary>
        /// Volatile because the polling thread and the connector's data path both read it, though
        /// transitions are made under m_lineLock.
        /// </summary>
        private volatile eCX5LineState m_lineState;

        public eCX5LineState lineState
        {
            get { return m_lineState; }
            set
            {
                m_lineState = value;
                m_log.Debug2("CX5 Line State Transition: " + typeof(eCX5LineState).Name + ". " + m_lineState.ToString());
            }
        }

        /// <summary>
        /// Counts acknowledgements sent in the current inbound session, and its parity picks ACK or
        /// ETX in sendAck; reset to 0 when a session opens.
        /// </summary>
        private int m_AckEtx;
        /// <summary>
        /// Accumulates one cup across lines: created by the cup header line, appended to by result
        /// lines and consumed at end of cup.
        /// </summary>
        private cxResultMessage m_resultMessage;
        /// <summary>
        /// Persists routed orders so they survive a restart; InitializeTranslator reloads them from
        /// disk, and a successful cup return status removes them.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        public QuaritoCX5(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // The store file sits in the configured database directory and is named after the
            // module with a -queue.db suffix, so each module instance has its own file.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        /// <summary>
        /// Must run before any data arrives, because every line write and decoded message goes
        /// through m_trans and m_cb.
        /// </summary>
        public void initialize(xTranslatorBase translator_, ICX5CallBack cb_)
        {
            m_trans = translator_;
            m_cb = cb_;
        }

        /// <summary>
        /// Called with connector data chunks, and holds m_lineLock so it never interleaves with
        /// ToCxOrder's session start. Idle waits for an inbound session, In collects framed lines,
        /// AckNak waits for the instrument to accept an outbound session, and Out waits for the
        /// reply to the sent record.
        /// </summary>
        public void HandleNewData(PacketBuffer pb_)
        {
            lock (m_lineLock)
            switch (lineState)
            {
                case eCX5LineState.Idle:
                    // Any chunk containing the 0x01 byte anywhere opens an inbound session; the
                    // rest of that chunk is not kept, because the buffer is replaced below.
                    int i = pb_.GetPatternPosition((byte)0x01);
                    if (i < 0) return;
                    lineState = eCX5LineState.In;
                    m_AckEtx = 0;
                    m_Messages = new List<string>();
                    sendAck();
                    buffer = new PacketBuffer();
                    break;

                case eCX5LineState.In:
                    int j = pb_.GetPatternPosition((byte)eAstmControlChar.EOT);
                    // The session ends only when EOT is the first byte of a chunk; an EOT
                    // elsewhere is treated as line data.
                    if (j == 0)
                    {
                        lineState = eCX5LineState.Idle;
                        return;
                    }

                    // Chunks are appended until an LF shows up, so a line split across several
                    // reads is rebuilt before it is checked.
                    buffer.Write(pb_, 0, pb_.Length);
                    int k = buffer.GetPatternPosition((byte)eAstmControlChar.LF);
                    if (k >= 0)
                    {
                        // l is the index of the second checksum hex digit, directly before CR. For
                        // example, CR at index 10 gives l = 9: the digits are at 8 and 9, and the
                        // checksum covers bytes 0 to 7. A missing CR (-1) or a CR at index 0 or 1
                        // makes l < 1 and draws a NAK.
                        int l = buffer.GetPatternPosition((byte)eAstmControlChar.CR) - 1;
                        if (l < 1)
                        {
                            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.NAK);
                            buffer.Clear();
                            break;
                        }
                        // Two ASCII hex digits combine high nibble first; for example "A" and "3"
                        // give 10*16+3 = 163.
                        byte readChecksum = (byte)(xAstmUtil.HexCharToInt(buffer[l - 1]) * 16 + xAstmUtil.HexCharToInt(buffer[l]));
                        byte writeChecksum = CxChecksum(buffer.GetRangeCopy(0, l - 1), 0, l - 1);
                        // Checking is on unless the parameter holds something other than "Yes";
                        // with it off the line is acknowledged whatever its checksum.
                        if (m_params.ParamString("validate_checksum", "Yes") == "Yes")
                        {
                            if (writeChecksum != readChecksum)
                            {
                                m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.NAK);
                                buffer.Clear();
                                break;
                            }
                        }
                        sendAck();

                        // The string passed on still holds the checksum digits and the CR LF; the
                        // decoder only looks at the text up to the first ']'.
                        string msg_ = buffer.GetRangeCopyAsString(0, buffer.Length);
                        buffer.Clear();

                        m_cb.OnCompleteMessageReceived(msg_);
                    }
                    break;

                case eCX5LineState.AckNak:
                    // The instrument must answer our session start with ACK; anything else drops
                    // back to Idle and leaves the record queued, so ToCxOrder tries again on a
                    // later tick.
                    int m = pb_.GetPatternPosition((byte)eAstmControlChar.ACK);

                    if (m< 0)
                    {
                        lineState = eCX5LineState.Idle;
                        break;
                    }

                    m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), m_RecordQue.Peek());
                    // The first transmission counts as attempt 1 for the NAK retry limit below.
                    m_outCount = 1;
                    lineState = eCX5LineState.Out;
                    m_log.Debug4(" Sending" + Environment.NewLine + m_RecordQue.Peek().GetRangeCopyAsString(0, m_RecordQue.Peek().Length));
                    break;

                case eCX5LineState.Out:
                   
                    // ACK or ETX as the first byte means the record was taken; only then is it
                    // dequeued and the session closed with EOT.
                    if (pb_.GetPatternPosition((byte)eAstmControlChar.ACK) == 0 || pb_.GetPatternPosition((byte)eAstmControlChar.ETX) == 0)
                    {
                        m_RecordQue.Dequeue();
                        lineState = eCX5LineState.Idle;
                        m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.EOT);
                        break;
                    }

                    if (pb_.GetPatternPosition((byte)eAstmControlChar.NAK) == 0)
                    {
                        m_log.Debug1("Received NAK for " + m_RecordQue.Peek().GetRangeCopyAsString(0, m_RecordQue.Peek().Length));

                        // With m_outCount starting at 1, the seventh NAK raises it to 8 and stops
                        // retrying, so a record goes out at most seven times per session. The
                        // record stays at the head of m_RecordQue.
                        m_outCount++;
                        if (m_outCount > 7 )
                        {
                            lineState = eCX5LineState.Idle;
                            break;
                        }

                        m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), m_RecordQue.Peek());
                        break;
                    }
                    else
                    {
                        // Any other reply closes the session with EOT without dequeuing, so the
                        // same record is offered again in the next session.
                        m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.EOT);
                        lineState = eCX5LineState.Idle;
                    }

                    break;
            }
            return;
        }

        private void sendAck()
        {
            // Post-increment tests the old count, so a session answers ACK, ETX, ACK, ETX and so
            // on: the first line gets ACK, the second ETX.
            if (IsEven(m_AckEtx++))
            {
                m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.ACK);
            }
            else
            {
                m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), eAstmControlChar.ETX);
            }
        }


        private bool IsEven(int value_)
        {
            return value_ % 2 == 0;
        }

        Guid ICX5CallBack.ProvideResourceUid()
        {
            return m_ResourceUid;
        }

        void ICX5CallBack.OnCompleteMessageSent()
        {
        }

        /// <summary>
        /// Dispatches on the message ID: the text up to and including the first ']' is split on
        /// commas, and fields 1 and 2 are joined. For example, fields "702" and "03" give "70203".
        /// Lines without ']' or with fewer than three fields are dropped.
        /// </summary>
        void ICX5CallBack.OnCompleteMessageReceived(string msg_)
        {
            m_log.Debug4("Message Received" + Environment.NewLine);
            foreach (char c in msg_)
            {
                // Logs the received text one character per line at the most detailed level.
                m_log.Debug4(c.ToString() + Environment.NewLine);
            }

            int close;

            close = msg_.IndexOf(']');
            if (close == -1) return;

            string msgID = msg_.Substring(0, close + 1);
            string[] array = msgID.Split(',');
            if (array.Length < 3) return;
            string s = array[1] + array[2];
            switch (s)
            {
                // A cup header starts a fresh result message and discards any partly gathered one.
                case @"70201" :
                    m_resultMessage = new cxResultMessage();
                    cxCupHeader ch = new cxCupHeader();

                    m_resultMessage.cupHeader = ch.deSerialize(msg_);
                    m_resultMessage.results = new List<cxResults>();
                    break;

                case @"70203":
                    cxResults cs = new cxResults();

                    // Each result line adds one entry to the current cup; it relies on a cup
                    // header having arrived first in the session.
                    m_resultMessage.results.Add(cs.deSerialize(msg_));
                    break;

                case @"70205":
                    cxEndOfCup cEC = new cxEndOfCup();

                    m_resultMessage.endOfCup = cEC.deSerialize(msg_);

                    // End of cup is the trigger that converts the gathered cup into an upstream
                    // result message.
                    processResults();
                    break;

                case @"70281":
                    break;

                case @"70211":
                    break;

                case @"70213":
                    break;

                case @"70106":
                    cxQuery cxDataRequest = new cxQuery();

                    cxDataRequest.deSerialize(msg_);
                    // A data request from the instrument queues the stored orders for the sample
                    // IDs it asks about.
                    processQuery(cxDataRequest.sampleIds);

                    break;

                case @"70102":
                    cxCupReturnStatus crs = new cxCupReturnStatus();
                    crs.deSerialize(msg_);
                    // A return status only matters while an order is in flight. Every branch below
                    // removes that entry from m_DeviceMsgQue and clears vmMsg, which lets
                    // ToDeviceQueProc send the next order.
                    if (vmMsg.Value != null)
                    {
                        // Any return code other than "OK" fails the download, and the host is told
                        // with a critical status when the entry carries a message ID.
                        if (crs.returnCodeMsg != "OK")
                        {
                            string errMsg = "Return Code Error: " + crs.returnCodeMsg + " for Cup: " + crs.sampleId.Trim();
                            m_log.Error(errMsg);
                            if (vmMsg.Value != null)
                            {
                                m_DeviceMsgQue.Remove(vmMsg.Value);
                                if ( vmMsg.Value.MessageUid != System.Guid.Empty)
                                {
                                    SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.ACK_CRITICAL, errMsg);
                                }
                                vmMsg.Value = null;
                            }
                        }
                        else
                        {
                            // Only the first specimen ID of the first order of the first patient
                            // is compared, with whitespace trimmed on both sides.
                            if (crs.sampleId.Trim() != vmMsg.Value.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds[0].Trim())
                            {
                                string connectMessage = "Cup return status received for Sample ID: " + crs.sampleId.Trim() +
                                                        " missmatch for Sample ID: " + vmMsg.Value.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds[0].Trim() +
                                                        " that was downloaded" + Environment.NewLine +
                                                        "Download not Complete";
                                m_log.Error(connectMessage);
                                if (vmMsg.Value != null)
                                {
                                    m_DeviceMsgQue.Remove(vmMsg.Value);
                                    if (vmMsg.Value.MessageUid != System.Guid.Empty)
                                    {
                                        SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.ACK_CRITICAL, connectMessage);
                                    }
                                    vmMsg.Value = null;
                                }
                            }
                            else
                            {
                                if (vmMsg.Value != null)
                                {
                                    m_DeviceMsgQue.Remove(vmMsg.Value);
                                    if (vmMsg.Value.MessageUid != System.Guid.Empty)
                                    {
                                        // Only a confirmed, matching download is removed from the
                                        // disk-backed buffer, and only for entries that carry a
                                        // message ID.
                                        SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.ACK_OK, "Download Complete");
                                        m_RoutedMsgBuffer.Remove(vmMsg.Value);
                                    }
                                    vmMsg.Value = null;
                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Maps a line's ID fields to a message type; unlike the dispatcher, the ID text here stops
        /// before ']'. Family 701 gives Query for 06 and CupReturnStatus for 02. Family 702 gives
        /// Query, Results, EndOfCup, CalculatedResult or ExpandedResult for 01, 03, 05, 11 and 81.
        /// Other IDs give None.
        /// </summary>
        private CX5Message makeMessage(string msg_)
        {
            CX5Message msg = new CX5Message();

            int i = msg_.IndexOf(']');
            if (i == -1) return msg;
            string msgID = msg_.Substring(0, i);
            string[] fields = msgID.Split(',');
            if (fields.Length < 3) return msg;

            if (fields[1] == "701")
            {
                string eventId = fields[2];
                switch (eventId)
                {
                    case "06":
                        msg.type = eCX5MessageType.Query;
                        break;

                    case "02":
                        msg.type = eCX5MessageType.CupReturnStatus;
                        break;

                    default:
                        msg.type = eCX5MessageType.None;
                        break;
                }
            }
            if (fields[1] == "702")
            {
                switch (fields[2])
                {
                    case "01":
                        msg.type = eCX5MessageType.Query;
                        break;
                    case "03":
                        msg.type = eCX5MessageType.Results;
                        break;
                    case "05":
                        msg.type = eCX5MessageType.EndOfCup;
                        break;
                    case "11":
                        msg.type = eCX5MessageType.CalculatedResult;
                        break;
                    case "81":
                        msg.type = eCX5MessageType.ExpandedResult;
                        break;
                    default:
                        msg.type = eCX5MessageType.None;
                        break;
                }
            }

            // Header fields after the first three are carried as the message's fields.
            for (int j = 3; j < fields.Length; j++)
            {
                msg.fields.Add(fields[j]);
            }
            return msg;
        }

        private void processQuery(List<string> sampleIDs)
        {
            foreach (string sampleID in sampleIDs)
            {
                // Each ID is looked up against the stored routed orders, and only IDs that yield
                // an entry are queued for download.
                xAstmQueueEntry entry = xAstmUtil.makeQueue(sampleID,m_RoutedMsgBuffer);
                if (entry != null)
                {
                    m_DeviceMsgQue.Add(entry);
                }
            }
        }

        private void 
            processQueryResponse(List<CX5Message> messages_)
        {
        }

        /// <summary>
        /// Converts the gathered cup into one ASTM storage: a header, one patient, and one order
        /// with a single result per result line. Only test types ST and RO are converted; every
        /// other type returns before anything is posted.
        /// </summary>
        private void processResults()
        {
            xAstmStorage asm = new xAstmStorage();
            xAstmHeader ah = new xAstmHeader(asm);

            ah.f05_SenderId.Add("Beckmen CX5");
            ah.f12_ProcessingID = "P";
            ah.f14_Timestamp = DateTime.Now;
            asm.Header = ah;

            xAstmPatient ap = new xAstmPatient(asm);
            ah.Patients.Add(ap);
            ap.f02_SequenceNr = 1;
            try
            {
                cxCupHeader cupHeader = m_resultMessage.cupHeader;
                switch (cupHeader.testType)
                {
                    case "CA":
                        return;

                    case "CO":
                        return;

                    case "EX":
                        return;

                    case "ST":
                    case "RO":
                        ap.f03_PracticeId = cupHeader.patientID.Trim();

                        ap.f06_Patient = new xAstmPatientInfo(asm)
                        { c01_LastName = cupHeader.lastName.Trim(), c02_FirstName = cupHeader.firstName.Trim(), c03_Initial = cupHeader.middleInitial };

                        // A patient comment record is added only when the comment field is
                        // non-empty.
                        if (cupHeader.patientComments != string.Empty)
                        {
                            ap.Comments.Add(new xAstmComment(asm) { f02_SequenceNr = 1, f04c2_CommentText = cupHeader.patientComments.Trim() });
                        }
                        break;

                    case "SC":
                    default:
                        return;
                }

                int i = 1;
                int j = 0;
                foreach (cxResults res in m_resultMessage.results)
                {
                    // j is reset each pass, so every result is sequence 1 within its own order,
                    // while orders number 1, 2, 3 and so on across the cup.
                    j = 1;
                    xAstmOrder ao = new xAstmOrder(asm);
                    ao.f02_SequenceNr = i++;

                    ao.f03_SpecimenIds.Add(res["sampleID"].Trim());
                    ao.f04_InstumentSpecimenIds.Add(res["sampleID"].Trim());
                    ao.f05_TestIds.Add(new xAstmTestInfo(asm) { c04_TestCode = res["code"].Trim() });

                    // An unparsable date and time leaves the timestamp at DateTime.MinValue, as
                    // cxDateTime returns.
                    ao.f23_ResultsReportTimestamp = cxDateTime(res["completedD"], res["completedT"]);

                    ao.f26_RecordType = "O";

                    string t = string.Empty;
                    // Maps the cup's sample type to an ASTM specimen code: SE to SRM, SP to CSF,
                    // UR and TU to URN, and PL to PLA. Any other code leaves the descriptor empty.
                    switch (cupHeader.sampleType)
                    {
                        case "SE":
                            t = "SRM";
                            break;

                        case "SP":
                            t = "CSF";
                            break;

                        case "UR":
                            t = "URN";
                            break;

                        case "TU":
                            t = "URN";
                            break;

                        case "PL":
                            t = "PLA";
                            break;
                    }
                    ao.f16_SpecimenDescriptor.c01_SpecimenType = t;

                    ap.Orders.Add(ao);

                    xAstmResult ar = new xAstmResult(asm);
                    ar.f02_SequenceNr = j++;
                    ar.f03_TestIds.Add(new xAstmTestInfo(asm) { c04_TestCode = res["code"].Trim() });
                    ar.f04_ResulValues.Add(res["result"].Trim());
                    ar.f13_CompletedTimestamp = ao.f23_ResultsReportTimestamp;
                    ar.f09_ResultStatus = "F";

                    ao.Results.Add(ar);
                }

                PacketBuffer pb = new PacketBuffer();
                xwmResults wmr = new xwmResults
                {
                    MessageUid = Guid.NewGuid(),
                    SendingEntityUidType = kvKey.Key_xModuleUid,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.Key_prineTiaUid,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = ModuleUid,
                    BlobType = kvKey.QuaritoLrrCommLibType_AstmStorage,
                    BinaryBlob = asm.Serialize(pb).GetRangeCopy(0,pb.Length)
                };

                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, wmr));
            }
            catch (Exception ex)
            {
                // A failure anywhere in the conversion is logged, and the cup is dropped without
                // posting.
                m_log.Error("Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Parses a day-month-two-digit-year date and an hours-minutes-seconds time joined by a
        /// space, using the invariant culture. On failure TryParseExact leaves rDate at
        /// DateTime.MinValue, and that is returned after logging.
        /// </summary>
        private DateTime cxDateTime(string d, string t)
        {
            DateTime rDate = DateTime.MinValue;
            string format = "ddMMyy HHmmss";
            if (!DateTime.TryParseExact(d + " " + t, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out rDate))
            {
                m_log.Error("Invalid Date or Time" + d + " " + t);
            }

            return rDate;
        }

        /// <summary>
        /// Orders waiting to be downloaded; the head entry stays here while in flight and is
        /// removed on cup return status or disconnect.
        /// </summary>
        private SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        private SyncList<xAstmQueueEntry> m_AllMsgQue = new SyncList<xAstmQueueEntry>();

        /// <summary>
        /// Serialized order records waiting for an outbound session, guarded by m_lineLock along
        /// with lineState.
        /// </summary>
        private Queue<PacketBuffer> m_RecordQue = new Queue<PacketBuffer>();
        private readonly object m_lineLock = new object();
        /// <summary>
        /// Empty until the connector reports the resource open, and reset to empty on close; all
        /// line writes are addressed with it.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;
        /// <summary>
        /// Holds the one order currently being downloaded; null means the line is free for the next
        /// order.
        /// </summary>
        private VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();

        private void ConnectToResource()
        {
            LinkState = eLinkState.CONNECTING;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.CONNECTED;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            HandleNewData(xm_.Data);
        }

        private void HandleMessage(xmError xm_)
        {
            // Only transport errors are handled here; other errors are forwarded to the parent.
            if (xm_ is xmTransportError)
            {
                xmTransportError xme = xm_ as xmTransportError;
                switch (xme.TransportError)
                {
                    case eTransportError.OPEN_FAILURE:
                        LinkState = eLinkState.DETACHED;
                        break;
                    case eTransportError.CONNECTION_CLOSED:
                        LinkState = eLinkState.DETACHED;
                        // Losing the connection abandons the in-flight order: its records are
                        // cleared and the line reset under the lock, and the host gets a critical
                        // status.
                        if (vmMsg.Value != null)
                        {
                            m_DeviceMsgQue.Remove(vmMsg.Value);
                            lock (m_lineLock)
                            {
                                m_RecordQue.Clear();
                                lineState = eCX5LineState.Idle;
                            }
                            SendStatusMessage(vmMsg.Value.MessageUid, kvStatusCode.ACK_CRITICAL, "Instrument Disconnected");
                            vmMsg.Value = null;
                        }
                        break;
                }
            }
            else
            {
                PostToParent(xm_);
            }
        }

        /// <summary>
        /// Sums the bytes modulo 256 and returns the two's-complement negation. For example, 0x10
        /// and 0x20 sum to 0x30, and 256 - 48 = 208 = 0xD0. A sum of 0 gives 256 &amp; 0xFF = 0.
        /// Throws when the range runs past the array.
        /// </summary>
        public static Byte CxChecksum(Byte[] data_, int index_, int count_)
        {
            // Check for valid arguments
            if (index_ < 0 || index_ + count_ > data_.Length)
            {
                throw new Exception("Invalid index/count");
            }

            int checksum = 0;

            // Add each byte using modulo 256
            for (int i = index_; i < index_ + count_; i++)
            {
                checksum = (checksum + data_[i]) % 256;
            }

            // Negate the value and convert to the Unsigned Byte range
            checksum = (256 - checksum) & 0xFF;
            return (Byte)checksum;
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // Dynamic dispatch picks the HandleMessage overload matching the message's runtime
            // type; a type with no overload makes the runtime binder throw.
            dynamic dm = this;
            dm.HandleMessage((dynamic)xm_);
        }

        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable msg = new xmDeviceInfoAvailable(ModuleUid);
            msg.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.ANALYZER,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            PostToParent(msg);
        }

        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // Only order messages are acted on; other routed messages are ignored.
            if (xm_.xwmMessage is xwmOrder)
            {
                xwmOrder xwmo = xm_.xwmMessage as xwmOrder;
                PacketBuffer pb = new PacketBuffer(xwmo.BinaryBlob, false);
                xAstmStorage asm = new xAstmStorage();

                // Orders whose blob does not deserialize are logged and dropped without a status
                // reply.
                if (!asm.Deserialize(pb, true))
                {
                    m_log.Error("Unable to deserilize ASTM from " + xwmo.GetType() + ", " + xwmo.MessageUid);
                    return;
                }

                xAstmQueueEntry entry = new xAstmQueueEntry
                {
                    ContainerXwmType = xwmo.GetType().AssemblyQualifiedName,
                    MessageUid = xwmo.MessageUid,
                    Storage = asm
                };

                // QueryBased orders are only stored, waiting for the instrument to ask. Auto and
                // Manual orders are also queued for immediate download. UploadOnly rejects the
                // order, and any other value does nothing with it.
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
                        SendStatusMessage(xwmo.MessageUid, kvStatusCode.ACK_CRITICAL, "Instrument set to Upload Only");
                        break;
                }
            }
        }

        /// <summary>
        /// Peeks rather than dequeues, so the entry stays queued until a cup return status or
        /// disconnect removes it. Setting vmMsg first marks the line busy for ToDeviceQueProc.
        /// </summary>
        private void ProcessDeviceQue()
        {
            xAstmQueueEntry e = m_DeviceMsgQue.Peek();
            if (e == null) return;
            vmMsg.Value = e;
            cxOrder co = new cxOrder();
            PacketBuffer pb = co.serialize(e);
            lock (m_lineLock) m_RecordQue.Enqueue(pb);
        }

        private void ToDeviceQueProc(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                // Polls every 100 ms until the exit event is set. One order is prepared only while
                // connected and only while no other order is in flight.
                if (exitEvent_.WaitOne(100)) break;

                if (LinkState == eLinkState.CONNECTED)
                {
                    if (!m_DeviceMsgQue.isEmpty)
                    {
                        if ( vmMsg.Value == null)
                        {
                            ProcessDeviceQue();
                        }
                    }
                }
            }
        }
        private ThreadProcImpl m_ThreadToDevice;

        /// <summary>
        /// Once a second, under the line lock, opens an outbound session when the line is idle and
        /// records are pending. It sends EOT followed by the same 0x01 byte that the Idle state
        /// treats as a session start, then waits in AckNak.
        /// </summary>
        private void ToCxOrder(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                if (exitEvent_.WaitOne(1000)) break;

                lock (m_lineLock)
                if (lineState == eCX5LineState.Idle)
                {
                    if (m_RecordQue.Count != 0)
                    {
                        byte[] bytes = { (byte)eAstmControlChar.EOT, 0x01 };
                        m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), new PacketBuffer(bytes, false));
                        lineState = eCX5LineState.AckNak;
                    }
                }
            }
        }
        private ThreadProcImpl m_ThreadCxOrder;

        /// <summary>
        /// Wires the callbacks to this instance, restores the persisted orders and starts both
        /// polling threads; the order matters, because the threads use the queues and callbacks.
        /// </summary>
        protected override void InitializeTranslator()
        {

            initialize(this, this);

            m_RoutedMsgBuffer.ReadFromDisk();
            // Outside QueryBased mode, stored orders are requeued for download after a restart; in
            // QueryBased mode they wait for instrument queries.
            if (m_params["download_type"] != "QueryBased")
            {
                List<xAstmQueueEntry> entries = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
                foreach (xAstmQueueEntry e in entries)
                {
                    m_DeviceMsgQue.Add(e);
                }
            }

            // Clears any in-flight marker so the device thread can start with the first queued
            // order.
            vmMsg.Value = null;

            m_ThreadToDevice = ThreadProcImpl.CreateThread("AccessOut-" + ModuleName, ToDeviceQueProc);
            m_ThreadCxOrder = ThreadProcImpl.CreateThread("CxOrder-" + ModuleName, ToCxOrder);
        }

        protected override void DestroyTranslator()
        {
            // Stops each polling thread and waits for it to exit; the finally block marks the link
            // DETACHED even if stopping throws.
            try
            {
                LinkState = eLinkState.DETACHING;

                if (m_ThreadToDevice != null)
                {
                    m_ThreadToDevice.Stop();
                    m_ThreadToDevice.WaitForExit();
                }

                if (m_ThreadCxOrder != null)
                {
                    m_ThreadCxOrder.Stop();
                    m_ThreadCxOrder.WaitForExit();
                }
            }
            finally
            {
                LinkState = eLinkState.DETACHED;
            }
        }

        private enum eCXstate
        {
            None = 0,
            Query = 1,
            Results = 2,
        }
    }

    /// <summary>
    /// Carries a parsed message type and the header fields after the first three, as filled by
    /// makeMessage.
    /// </summary>
    public class CX5Message
    {
        public eCX5MessageType type;
        public List<string> fields;
    }

    /// <summary>
    /// Sample type codes as the cup header carries them; processResults matches the same literal
    /// codes when it chooses the ASTM specimen type.
    /// </summary>
    public class cxSpecimenType
    {
        public const string SpialFluid = "SF";
        public const string Plasma = "PL";
        public const string Serum = "SE";
        public const string Urine = "UR";
        public const string TimedUrint = "TU";
    }
}
