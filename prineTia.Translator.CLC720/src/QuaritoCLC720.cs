/*
 * Translates between a device that speaks HL7 v2 in MLLP-style frames (0x0B start, 0x1C 0x0D end)
 * and the host's ASTM-based routed messages. Incoming bytes collect in Buffer until getFrame cuts
 * one frame into `lines`, and generateASTM then acts on the MSH message type. Result messages are
 * acknowledged and turned into one ASTM results message per OBR group, or per QC control, which is
 * posted to the data server. Host orders wait in a disk-backed queue until a query names their
 * sample id or ALL; they then move to m_DeviceMsgQue, and ProcessDeviceQue sends each one back as
 * a DSR^Q03 display response. Replies go to m_ResourceUid, which is only set after xmRun leads to
 * xmResourceOpen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;
using System.Globalization;
using System.Threading;
using System.IO;

namespace prineTia.Translator.CLC720
{
    /// <summary>
    /// Holds two queues for orders: a persistent one for orders received from the host, and an
    /// in-memory one for orders picked for the current query. Holds one receive buffer shared by
    /// every xmDataAvailable call.
    /// </summary>
    public class QuaritoCLC720 : xTranslatorBase
    {

        /// <summary>
        /// Positions of fields in a message line split on '|'. eMsgType and eMsgSampleType equal
        /// the MSH positions that generateASTM reads for message type and sample type.
        /// </summary>
        private class eMindrayData
        {
            public const int eMsgType = 8;
            public const int eMsgSampleType = 15;
            public const int eControlTimeStamp = 6;

            public const int eControlName = 13;
            public const int eControlLot = 14;

            public const int eControlLevel = 17;
            public const int eControlTestID = 3;
            public const int eControlValue = 20;
        }

        /// <summary>
        /// The queue file is named after the module and sits in the configured database directory,
        /// so each module instance keeps its own pending orders.
        /// </summary>
        public QuaritoCLC720(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, this.ModuleName + "-queue.db"));
        }

        /// <summary>
        /// Reloads orders that were queued before a restart, so queries can still find them.
        /// </summary>
        protected override void InitializeTranslator()
        {
            m_RoutedMsgBuffer.ReadFromDisk();
        }

        /// <summary>
        /// The finally block means the link always ends in the seeking-resource state, even if
        /// setting the closing state throws.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.kvLsClosing;
            }
            finally
            {
                LinkState = eLinkState.kvLsSeekingResource;
            }
        }

        /// <summary>
        /// Because MSH's own field separator counts as MSH-1 in HL7, index 8 of a split MSH line is
        /// MSH-9 (message type) and index 9 is MSH-10 (control id). For QRD, index 8 is simply
        /// QRD-8.
        /// </summary>
        private const int mshControlId = 9;
        private const int mshType = 8;
        private const int qrdSampleId = 8;

        /// <summary>
        /// Host orders, keyed by their ASTM storage, stay here and are saved to disk until a device
        /// query takes them out.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;

        public enum eDataState
        {
            None,
            Idle,
            Receiving,
            Complete,
        }

        /// <summary>
        /// Raw received bytes. Its SyncRoot guards both the bytes and the framing state in getFrame
        /// and HandleMessage(xmDataAvailable).
        /// </summary>
        private PacketBuffer Buffer = new PacketBuffer();
        /// <summary>
        /// Segment lines of the most recently completed frame. generateASTM, getSegmentFields,
        /// getObrSegments and ProcessDeviceQue all read it, and createList overwrites it with each
        /// new frame.
        /// </summary>
        private List<string> lines = new List<string>();
        /// <summary>
        /// Framing state. Idle means a start byte is still being looked for, Receiving means a
        /// start was seen but no end yet, and Complete means `lines` holds a fresh frame.
        /// </summary>
        private eDataState m_DataState = eDataState.Idle;
        private PacketBuffer m_pb = new PacketBuffer();
        /// <summary>
        /// Orders moved out of m_RoutedMsgBuffer for the current query; ProcessDeviceQue takes them
        /// one at a time.
        /// </summary>
        private SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();

        /// <summary>
        /// Stays Guid.Empty until xmResourceOpen arrives, and goes back to it on xmResourceClosed.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;

        /// <summary>
        /// Extracts at most one frame per call. If a second frame already sits in Buffer behind the
        /// first, it stays there until the next call. An unfinished frame leaves the state at
        /// Receiving so that later data can complete it.
        /// </summary>
        private void getFrame()
        {
            // 11 = start, 28 = end1, 13 = end2
            byte[] endPattern = new byte[] {28, 13};

            lock (Buffer.SyncRoot)
            {
                if (m_DataState == eDataState.Idle)
                {
                    // Single-byte search for the 0x0B frame start; a negative result means it is
                    // not present.
                    int start = Buffer.GetPatternPosition(11);

                    // Start char is not present in buffer. just return.
                    if (start < 0) return;

                    // remove any garbage at start of buffer.
                    if (start > 0)
                        Buffer.RemoveRange(0, start);

                    // found beginning of message, change state.
                    m_DataState = eDataState.Receiving;

                    // look for end of message.
                    int end = Buffer.GetPatternPosition(0, endPattern);

                    // not end not found, just return.
                    if (end < 0) return;

                    // createList has to run before the frame bytes are removed, because it reads
                    // them from Buffer.
                    createList();
                    // Removes everything up to and including 0x1C 0x0D. With the 0x1C at index 40,
                    // bytes 0 to 41 go.
                    Buffer.RemoveRange(0, end + 2);      // plus 2 to consume end pattern
                    m_DataState = eDataState.Complete;

                    return;
                }

                // The start byte was trimmed to index 0 on an earlier call, so searching for the
                // end from 0 covers the whole frame.
                if (m_DataState == eDataState.Receiving)
                {
                    int end = Buffer.GetPatternPosition(0, endPattern);

                    // not end not found, just return.
                    if (end < 0) return;

                    createList();
                    Buffer.RemoveRange(0, end + 2);      // plus 2 to consume end pattern
                    m_DataState = eDataState.Complete;
                }
            }
        }

        /// <summary>
        /// Splits the frame body into segment lines. It skips the start byte at index 0 and stops
        /// before the 0x1C. For example, 0x0B "MSH|..\rPID|..\r" 0x1C 0x0D gives "MSH|..", "PID|.."
        /// and an empty piece that is dropped.
        /// </summary>
        private void createList()
        {
            int end = Buffer.GetPatternPosition(0, new byte[] {28, 13});
            // With 0x1C at index `end`, the body is bytes 1 to end-1, a count of end-1.
            string[] _lines = Buffer.GetRangeCopyAsString(1, end - 1).Split('\r');
            lines.Clear();
            foreach (string line in _lines)
            {
                string _line = line.Replace("\n", "");
                // Drops empty pieces and any line under three characters. Later code can then take
                // Substring(0, 3) of every kept line without going out of range.
                if (_line.Length >= 3)
                {
                    lines.Add(_line);
                }
            }
        }

        #region Connect To Resource
        /// <summary>
        /// Asks the connector to open this module's resource. The reply arrives as xmResourceOpen.
        /// </summary>
        private void ConnectToResource()
        {
            LinkState = eLinkState.kvLsWaitForOpenResource;
            m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }

        /// <summary>
        /// Records the resource that all later WriteDataToConnector calls target and marks the link
        /// open.
        /// </summary>
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.kvLsOpen;
        }
        /// <summary>
        /// Only forgets the resource id; the link state is left as it is.
        /// </summary>
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            m_ResourceUid = Guid.Empty;
        }
        #endregion

        /// <summary>
        /// Appends the chunk and tries to frame it. Everything, including generateASTM and its ack
        /// delays, runs while holding Buffer.SyncRoot. This is nested with getFrame's own lock on
        /// the same object, which Monitor allows.
        /// </summary>
        private void HandleMessage(xmDataAvailable xm_)
        {
            lock (Buffer.SyncRoot)
            {
                Buffer.Write(xm_.Data, 0, xm_.Data.Length);
                getFrame();
                // State goes back to Idle before processing, so the next chunk starts looking for
                // a new 0x0B.
                if (m_DataState == eDataState.Complete)
                {
                    m_DataState = eDataState.Idle;
                    generateASTM();
                }
            }
        }

        /// <summary>
        /// A transport close triggers a reconnect through ConnectToResource. Other transport errors
        /// are dropped, and any non-transport error is passed up to the parent.
        /// </summary>
        private void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError t_ = xm_ as xmTransportError;
                eTransportError err_ = t_.TransportError;

                switch (err_)
                {
                    case eTransportError.kvTeClosed:
                        LinkState = eLinkState.kvLsSeekingResource;
                        ConnectToResource();
                        break;
                }
                return;
            }
            else
            {
                PostToParent(xm_);
            }
        }

        /// <summary>
        /// Numeric sample type carried in MSH index 15, read by the result-building part of
        /// generateASTM.
        /// </summary>
        private enum eMindraySampleType
        {
            Sample = 0,
            Calibrator = 1,
            QC = 2,
        }

        /// <summary>
        /// Acts on the frame in `lines` and always returns null. ACK and QRY return early after
        /// their handling. ORU and any other type fall through to build ASTM results from the
        /// segments. Any exception, such as a missing segment or a short field, is logged by the
        /// catch and ends processing of that frame.
        /// </summary>
        private PacketBuffer generateASTM()
        {
            try
            {
                m_log.Debug("Generating ASTM");

            string[] msh_fields = getSegmentFields("MSH");
            if(msh_fields == null || msh_fields.Length < 1) {
                m_log.Error("Missing MSH Segment!");
                return null;
            }
            // Only the first three characters decide the branch, so "ORU^R01" matches "ORU".
            string messageType = msh_fields[mshType].Substring(0,3);

            switch (messageType)
            {
                case ("ACK"):
                    this.Log.Debug("Mindray Acked Upload of requests");
                    return null;
                // Replies with the incoming MSH, with its type replaced by ACK^R01, plus an MSA AA
                // echoing the incoming control id. After that, the break continues into result
                // building below.
                case ("ORU"):
                    string[] arrayStrings = lines.ToArray();
                    string result = String.Join("\n", arrayStrings);
                    m_log.Debug("ORM Message Received \n" + result);


                    PacketBuffer ORMbuf = new PacketBuffer();
                    msh_fields = getSegmentFields("MSH");
                    ORMbuf.Write((byte)11);
                    msh_fields[mshType] = "ACK^R01";
                    ORMbuf.WriteString(String.Join("|",msh_fields));
                    ORMbuf.Write((byte)13);
                    ORMbuf.WriteString("MSA|AA|" + msh_fields[mshControlId] + "|Message accepted|||0|");
                    ORMbuf.Write((byte)13);
                    ORMbuf.Write((byte)28);
                    ORMbuf.Write((byte)13);

                    // The optional ack_delay parameter is in milliseconds. A missing or unparsable
                    // value gives 500, so "abc" sleeps 500 ms and "1000" sleeps one second.
                    int ackDelay = 500;       // default 500 milliseconds
                    if (m_params.ContainsKey("ack_delay"))
                    {
                        string ackDelString = m_params["ack_delay"];
                        if (!Int32.TryParse(ackDelString, out ackDelay))
                        {
                            ackDelay = 500;
                        }
                    }
                    Thread.Sleep(ackDelay);

                    m_log.Debug("Sending Ack to Mindray" + ORMbuf.ToString());
                    this.WriteDataToConnector(m_ResourceUid, ORMbuf);
                    break;

                // Query: the sample id in QRD index 8 picks which queued orders are returned to
                // the device.
                case ("QRY"):
                    arrayStrings = lines.ToArray();
                    result = String.Join("\n", arrayStrings);
                    m_log.Debug("QRY Message Received \n" + result);
                    msh_fields = getSegmentFields("QRD");
                    bool ordFound = false;
                    int ordCount = 0;
                    // msh_fields now holds the QRD fields, not MSH.
                    string sampleId = msh_fields[qrdSampleId];

                    // A sample has been loaded
                    // if identifyer equals ALL, we sill just pull all orders
                    // from the queue till we reach the empty queue
                    if (sampleId.ToUpper() == "ALL") {
                        // For ALL, every entry the helper returns for m_RoutedMsgBuffer is moved.
                        // Each move adds one to ordCount, and ProcessDeviceQue later runs once per
                        // unit of that count.
                        var payloads = xAstmUtil.makeQueueList(m_RoutedMsgBuffer);

                        foreach (var q in payloads)
                        {
                            m_DeviceMsgQue.Add(q);
                            ordCount++;
                            m_RoutedMsgBuffer.Remove(q);
                            ordFound = true;
                        }
                    }
                    else
                    {
                        // A single sample id moves at most one queued entry.
                        xAstmQueueEntry payload = xAstmUtil.makeQueue(sampleId, m_RoutedMsgBuffer);

                        if (payload != null)
                        {
                            m_DeviceMsgQue.Add(payload);
                            ordCount++;
                            m_RoutedMsgBuffer.Remove(payload);
                            ordFound = true;
                        }
                    }

                    if (ordFound)
                    {
                        m_log.Debug("Found an Order for MindRay Query");
                        PacketBuffer QRYbuf = new PacketBuffer();
                        msh_fields = getSegmentFields("MSH");
                        QRYbuf.Write((byte)11);
                        // Fresh MSH template for the QCK^Q02 reply. Index 6 after splitting is
                        // MSH-7, which gets the current time as yyyyMMddHHmmss.
                        string msh_str = "MSH|^~\\&|||TorsaLor|xLab|20070723170707||QCK^Q02|1|P|2.3.1||||||ASCII|||";
                        string[] msh = msh_str.Split('|');
                        msh[6] = (DateTime.Now).ToString("yyyyMMddHHmmss");
                        QRYbuf.WriteString(String.Join("|", msh));
                        QRYbuf.Write((byte)13);
                        QRYbuf.WriteString("MSA|AA|" + msh_fields[mshControlId] + "|Message accepted|||0|");
                        QRYbuf.Write((byte)13);
                        QRYbuf.WriteString("ERR|0|");
                        QRYbuf.Write((byte)13);
                        QRYbuf.WriteString("QAK|SR|OK|");
                        QRYbuf.Write((byte)13);
                        QRYbuf.Write((byte)28);
                        QRYbuf.Write((byte)13);

                        int AckDelay = 500;       // default 500 milliseconds
                        if (m_params.ContainsKey("ack_delay"))
                        {
                            string ackDelString = m_params["ack_delay"];
                            if (!Int32.TryParse(ackDelString, out AckDelay))
                            {
                                AckDelay = 500;
                            }
                        }

                        Thread.Sleep(AckDelay);
                        m_log.Debug("Sending Ack for Mindray Query\n" + QRYbuf.ToString());
                        this.WriteDataToConnector(m_ResourceUid, QRYbuf);

                        // After the QAK OK reply, sends one DSR^Q03 message per moved order; with
                        // two orders, ProcessDeviceQue runs twice.
                        for (int n = 0; n < ordCount; n++)
                            ProcessDeviceQue(lines);
                        return null;
                    }
                    else
                    {
                        m_log.Debug("No order for requested Sample Id");
                        // Not-found reply: the incoming MSH is reused with type QCK^Q02, and the
                        // QAK status is NF instead of OK.
                        PacketBuffer QRYbuf = new PacketBuffer();
                        msh_fields = getSegmentFields("MSH");
                        QRYbuf.Write((byte)11);
                        msh_fields[mshType] = "QCK^Q02";
                        QRYbuf.WriteString(String.Join("|", msh_fields));
                        QRYbuf.Write((byte)13);
                        QRYbuf.WriteString("MSA|AA|" + msh_fields[mshControlId] + "|Message accepted|||0|");
                        QRYbuf.Write((byte)13);
                        QRYbuf.WriteString("ERR|0|");
                        QRYbuf.Write((byte)13);
                        QRYbuf.WriteString("QAK|SR|NF|");
                        QRYbuf.Write((byte)13);
                        QRYbuf.Write((byte)28);
                        QRYbuf.Write((byte)13);

                        int AckDelay = 500;       // default 500 milliseconds
                        if (m_params.ContainsKey("ack_delay"))
                        {
                            string ackDelString = m_params["ack_delay"];
                            if (!Int32.TryParse(ackDelString, out AckDelay))
                            {
                                AckDelay = 500;
                            }
                        }


                        Thread.Sleep(AckDelay);
                        m_log.Debug("Sending Not Found Ack\n" + QRYbuf.ToString());
                        m_log.Debug(QRYbuf.GetRangeCopyAsString(0, QRYbuf.Length));
                        this.WriteDataToConnector(m_ResourceUid, QRYbuf);
                        return null;
                    }

                // Message types other than ACK, ORU and QRY also go on to result building.
                default:
                    break;
            }

            // create the storage, and add the Header.
                xAstmStorage s = new xAstmStorage();
                // This storage is replaced inside the Sample and QC branches; each of those builds
                // its own storage before anything is posted.
                xAstmHeader h = s.Header;
                h.f12_ProcessingID = "P";
                h.f05_SenderId.Add("CLC720");
                h.f14_Timestamp = DateTime.Now;

                // add the first patient.
                xAstmPatient p = new xAstmPatient(s);
                h.Patients.Add(p);

                // get the first MSH segment
                string[] MSH = getSegmentFields("MSH");
                int controlType = 0;
                // MSH index 15 must be an integer sample type: 0 sample, 1 calibrator, 2 QC. A
                // non-number logs an error, and other numbers fall to the default case and post
                // nothing.
                if (!Int32.TryParse(MSH[15], out controlType))
                {
                    m_log.Error("Invalid Sample Type");
                    return null;
                }

                switch ((eMindraySampleType)controlType)
                {
                    case (eMindraySampleType.Sample):
                        s = new xAstmStorage();
                        h = s.Header;
                        h.f12_ProcessingID = "P";
                        h.f05_SenderId.Add("CLC720");
                        h.f14_Timestamp = DateTime.Now;

                        // add the first patient.
                        p = new xAstmPatient(s);
                        h.Patients.Add(p);

                        MSH = getSegmentFields("PID");
                        // In this branch, MSH holds PID fields, and PID index 2 becomes the ASTM
                        // practice id.
                        p.f03_PracticeId = MSH[2].Trim();

                        // Add Results
                        var obrSegments = getObrSegments();
                        // The order sequence number keeps counting across OBR groups, so the first
                        // posted message carries order 1, the second order 2, and so on.
                        int seq = 1;
                        foreach (var obrSeg in obrSegments)
                        {
                            xAstmOrder ord = new xAstmOrder(s);
                            ord.f02_SequenceNr = seq++;
                            ord.f03_SpecimenIds.Add(obrSeg.OBR[2]);
                            ord.f06_Priorities.Add("R");
                            ord.f12_ActionCode = "N";

                            string smplType = obrSeg.OBR[15];

                            // OBR index 15 "serum" maps to SRM and "urine" to URN, and anything
                            // else defaults to SRM. ProcessDeviceQue turns these codes back into
                            // the same words.
                            switch (obrSeg.OBR[15])
                            {
                                case ("serum"):
                                    ord.f16_SpecimenDescriptor.c01_SpecimenType = "SRM";
                                    break;
                                case ("urine"):
                                    ord.f16_SpecimenDescriptor.c01_SpecimenType = "URN";
                                    break;
                                default:
                                    ord.f16_SpecimenDescriptor.c01_SpecimenType = "SRM";
                                    break;
                            }

                            // The same storage and patient are reused for every OBR group.
                            // Clearing the orders makes each serialized message carry only the
                            // current group's order and results.
                            p.Orders.Clear();
                            p.Orders.Add(ord);

                            #region Add Results
                            // Result numbering restarts at 1 for each OBR group. Each OBX supplies
                            // the test code (3), name (4), value (5), units (6) and time (14).
                            int resSeq = 1;
                            foreach (var strArr in obrSeg.OBX)
                            {
                                xAstmResult r = new xAstmResult(s);
                                ord.Results.Add(r);
                                r.f02_SequenceNr = resSeq++;
                                r.f03_TestIds.Add(new xAstmTestInfo(s) { c04_TestCode = strArr[3], c02_TestName = strArr[4] });
                                r.f04_ResulValues.Add(strArr[5]);
                                r.f05_Units = strArr[6];
                                r.f09_ResultStatus = "F";

                                DateTime completeTime = DateTime.MinValue;
                                // OBX index 14 must be exactly yyyyMMddHHmmss. If it is not, the
                                // result gets the current time instead of being skipped.
                                if (!DateTime.TryParseExact(strArr[14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out completeTime))
                                {
                                    this.Log.Error("Invalid Run Date Format:  Received -  " + MSH[7]);
                                    r.f12_StartedTimestamp = DateTime.Now;
                                }
                                else
                                {
                                    r.f12_StartedTimestamp = completeTime;
                                }
                            }
                            #endregion

                            // Serializes the storage as built so far. Every pass of the loop posts
                            // its own results message to the data server.
                            PacketBuffer pb1 = new PacketBuffer();
                            s.Serialize(pb1);


                            xwmResults rslts1 = new xwmResults()
                            {
                                SendingEntityUidType = kvKey.kvKeyAppUid,
                                SendingEntityUid = ConfigDb.Instance.EngineUid,
                                RecipientEntityUidType = kvKey.kvKeyBroadcastChannel,
                                RecipientEntityUid = Guid.Empty,
                                SourceDeviceUid = ModuleUid,
                                BlobType = kvKey.kvKeyBlobStructASTM,
                                BinaryBlob = pb1.GetRangeCopy(0, pb1.Length),
                            };
                            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, rslts1));
                        }
                        break;
                    // Calibrator messages are acknowledged when ORU but produce no results.
                    case (eMindraySampleType.Calibrator):
                        m_log.Debug("Ignoring Calibrator");
                        break;
                    case (eMindraySampleType.QC):
                        // For QC, the first OBR carries parallel '^'-separated lists. The item at
                        // position c in each list describes control c.
                        MSH = getSegmentFields("OBR");
                        string[] controlNumbers = MSH[12].Split('^');
                        string[] controlNames = MSH[13].Split('^');
                        string[] controlLots = MSH[14].Split('^');
                        string[] controlLevels = MSH[17].Split('^');
                        string[] controlValues = MSH[20].Split('^');

                        int numControls = 0;
                        // The control count comes from OBR index 11. If it is not an integer,
                        // nothing is posted. The lists must have at least that many items, or
                        // indexing throws into the catch.
                        if (Int32.TryParse(MSH[11], out numControls))
                        {
                            for (int c = 0; c < numControls; c++)
                            {
                                s = new xAstmStorage();
                                h = s.Header;
                                h.f12_ProcessingID = "P";
                                h.f05_SenderId.Add("CLC720");
                                h.f14_Timestamp = DateTime.Now;

                                // add the control as patient.
                                p = new xAstmPatient(s);
                                h.Patients.Add(p);

                                // Levels L, M and H set patient type 10, 11 and 12. Any other
                                // level leaves the type unset.
                                switch (controlLevels[c])
                                {
                                    case ("L"):
                                        p.f36x_PatientType = "10";
                                        break;
                                    case ("M"):
                                        p.f36x_PatientType = "11";
                                        break;
                                    case ("H"):
                                        p.f36x_PatientType = "12";
                                        break;
                                }

                                p.f04_LabId = controlLots[c];
                                p.f06_Patient.c01_LastName = controlNames[c];
                                // OBR index 7 is expected as yyyyMMddHHmmss, so Substring(4, 10)
                                // drops the four-digit year and keeps MMddHHmmss. The trimmed lot
                                // is appended to that to form the specimen id.
                                string specimenId = MSH[7].Substring(4, 10) + controlLots[c].Trim();

                                xAstmOrder ord = new xAstmOrder(s);
                                p.Orders.Add(ord);
                                ord.f03_SpecimenIds.Add(specimenId);
                                ord.f05_TestIds.Add(new xAstmTestInfo(s) { c04_TestCode = MSH[2].Trim(), c02_TestName = MSH[3].Trim() });

                                xAstmResult r = new xAstmResult(s);
                                ord.Results.Add(r);
                                r.f03_TestIds.Add(new xAstmTestInfo(s) { c04_TestCode = MSH[2].Trim(), c02_TestName = MSH[3].Trim() });
                                r.f04_ResulValues.Add(controlValues[c]);
                                r.f09_ResultStatus = "F";

                                DateTime completeTime = DateTime.MinValue;
                                // A bad run time stops the whole method. Controls already posted
                                // in earlier passes stay posted, and later ones are not sent.
                                if (!DateTime.TryParseExact(MSH[7], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out completeTime))
                                {
                                    this.Log.Error("Invalid Run Date Format:  Received -  " + MSH[7]);
                                    return null;
                                }
                                r.f13_CompletedTimestamp = completeTime;

                                PacketBuffer pb = new PacketBuffer();
                                s.Serialize(pb);

                                xwmResults rslts = new xwmResults()
                                {
                                    SendingEntityUidType = kvKey.kvKeyAppUid,
                                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                                    RecipientEntityUidType = kvKey.kvKeyBroadcastChannel,
                                    RecipientEntityUid = Guid.Empty,
                                    SourceDeviceUid = ModuleUid,
                                    BlobType = kvKey.kvKeyBlobStructASTM,
                                    BinaryBlob = pb.GetRangeCopy(0, pb.Length),
                                };
                                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, rslts));
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Logs and swallows all exceptions, so a malformed frame never reaches the caller
                // and the next frame is handled normally.
                m_log.Error("Exception: " + ex.Message + "\nStackTrace" + ex.StackTrace.ToString());
            }
            return null;
        }

        /// <summary>
        /// Returns the '|'-split fields of the first line whose prefix equals segmentName, or null
        /// if none matches. Index 0 is the segment name itself.
        /// </summary>
        private string[] getSegmentFields(string segmentName)
        {
            // Lines shorter than the name would throw here. With three-letter names, createList's
            // length filter prevents that.
            string msh = lines.Find(s => s.Substring(0, segmentName.Length) == segmentName);
            if (msh != null && msh.Length > 0)
            {
                return msh.Split('|');
            }
            return null;
        }

        /// <summary>
        /// One OBR line with the OBX lines that follow it, each stored already split on '|'.
        /// </summary>
        private class OBRSegments
        {
            public string[] OBR;
            public List<string[]> OBX = new List<string[]>();
        }

        /// <summary>
        /// Groups lines in order: each OBR starts a new group, and each later OBX joins the current
        /// group. Other segments are ignored. For OBR, OBX, OBX, OBR, OBX the result is two groups,
        /// with two results and one result.
        /// </summary>
        private List<OBRSegments> getObrSegments()
        {
            OBRSegments obrSeg = null;
            List<OBRSegments> obrs = new List<OBRSegments>();

            foreach (string line in lines)
            {
                if (line.Substring(0, 3) == "OBR")
                {
                    if (obrSeg != null)
                        obrs.Add(obrSeg);

                    obrSeg = new OBRSegments();
                    obrSeg.OBR = line.Split('|');
                }
                else if (line.Substring(0, 3) == "OBX")
                {
                    // An OBX before any OBR has no group to join; the exception that follows ends
                    // generateASTM through its catch.
                    obrSeg.OBX.Add(line.Split('|'));
                }
            }

            // Adds the last open group, which no later OBR closed.
            if(obrSeg != null)
                obrs.Add(obrSeg);

            return obrs;
        }

        /// <summary>
        /// Positions in a QC OBR line split on '|'. They match the indexes read in the QC branch of
        /// generateASTM.
        /// </summary>
        private enum eMindrayQC
        {
            TestCode = 2,
            TestName = 3,
            Date = 7,
            NumberOfControls = 11,
            ControlNumber = 12,
            ControlName = 13,
            ControlLot = 14,
            ControlLevel = 17,
            ControlConcentration = 20,
        }
        /// <summary>
        /// Positions for sample data: 2 is the PID field read as sample id, and 15 is the OBR and
        /// MSH position of the sample type.
        /// </summary>
        private enum eMindraySample
        {
            SampleID = 2,
            SampleType = 15,
        }
        /// <summary>
        /// Positions in an OBX line split on '|', matching the indexes the Sample branch reads per
        /// result.
        /// </summary>
        private enum eMindrayResult
        {
            TestNumber = 3,
            TestName = 4,
            Result = 5,
            Units = 6,
            ReferenceRange = 7,
            runDateTime = 14,
        }
        /// <summary>
        /// Positions in a QRD line; 8 is the sample id read for queries.
        /// </summary>
        private enum eMindrayQRD
        {
            QueryID = 4,
            Barcode = 8,
        }
        /// <summary>
        /// Positions in a QRF line; 2 and 3 are the fields ProcessDeviceQue fills with the current
        /// time.
        /// </summary>
        private enum eMindrayQRF
        {
            StartDT = 2,
            EndDT = 3,
            DtSelectionQualifer = 8,
        }

        /// <summary>
        /// Uses dynamic dispatch, so the HandleMessage overload is chosen by the message's runtime
        /// type.
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            dynamic dxm_ = xm_;
            HandleMessage(dxm_);
        }

        /// <summary>
        /// Starts the link by asking for the resource.
        /// </summary>
        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        /// <summary>
        /// Answers with this module's uid, name and description, with the device type set to
        /// DeviceIA.
        /// </summary>
        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
            xm.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.DeviceIA,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };
            PostToParent(xm);
        }
        /// <summary>
        /// Only xwmOrder messages are handled. Their ASTM blob is deserialized and kept until a
        /// device query asks for the sample.
        /// </summary>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
                if (xm_.xwmMessage is xwmOrder)
                {
                    xwmOrder xm = xm_.xwmMessage as xwmOrder;

                    PacketBuffer pb = new PacketBuffer(xm.BinaryBlob, false);
                    xAstmStorage s = new xAstmStorage();
                    // A blob that fails to deserialize is logged and not queued.
                    if (!s.Deserialize(pb, true))
                    {
                        m_log.Error("Unable to deserilize ASTM from " + xm.GetType() + ", " + xm.MessageUid);
                        return;
                    }

                    // The container type name is stored so that ProcessDeviceQue can tell order
                    // entries apart from other entries.
                    xAstmQueueEntry Q = new xAstmQueueEntry()
                    {
                        ContainerXwmType = xm.GetType().AssemblyQualifiedName,
                        MessageUid = xm.MessageUid,
                        Storage = s,
                    };
                
                    // Added to the disk-backed buffer, so the order survives a restart until a
                    // query takes it.
                    m_RoutedMsgBuffer.Add(Q);
                }
        }

        /// <summary>
        /// Takes the next queued entry and, if it is an order, sends it as one DSR^Q03 message. The
        /// message contains MSH, MSA, ERR, QAK, the echoed QRD, a QRF, DSP 1 to 28 with fixed
        /// positions, one DSP per test, and DSC. Reading MSA's control id and QRD from `lines`
        /// requires the query frame to still be current there, as it is when generateASTM calls
        /// this method.
        /// </summary>
        private void ProcessDeviceQue(List<string> lines)
        {
            xAstmQueueEntry header = m_DeviceMsgQue.Next();
            if (header == null)
                return;

            // exit if type not astm order.
            if (header.ContainerXwmType != typeof(xwmOrder).AssemblyQualifiedName)
                return;


            // The control id echoed in MSA is the one from the device's query MSH.
            string[] MSHInfo = getSegmentFields("MSH");
                            
            PacketBuffer pb = new PacketBuffer();
            pb.Write((byte)11);

            pb.WriteString(@"MSH|^~\&|||TorsaLor|xLab|");
            string strCurTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            pb.WriteString(strCurTime);
            pb.WriteString(@"||DSR^Q03|1|P|2.3.1||||||ASCII|||");
            pb.Write((byte)13);
            pb.WriteString("MSA|AA|" + MSHInfo[mshControlId] + "|Message accepted|||0|");
            pb.Write((byte)13);
            pb.WriteString("ERR|0|");
            pb.Write((byte)13);
            pb.WriteString("QAK|SR|OK|");
            pb.Write((byte)13);

            // The device's QRD segment is sent back unchanged.
            string[] QRDInfo = getSegmentFields("QRD");
            string result = String.Join("|", QRDInfo);
            pb.WriteString(result);
            pb.Write((byte)13);

            string qrfString = "QRF|xLab|20070723170749|20070723170749|||RCT|COR|ALL||";
            string[] qrf = qrfString.Split('|');
            // QRF indexes 2 and 3 get the current time; the rest of the template stays fixed.
            qrf[2] = DateTime.Now.ToString("yyyyMMddHHmmss");
            qrf[3] = DateTime.Now.ToString("yyyyMMddHHmmss");
            qrfString = String.Join("|", qrf);
            pb.WriteString(qrfString);
            pb.Write((byte)13);

            // Fixed DSP positions 1 to 28. Most carry empty values. 3 is first name plus space
            // plus last name, 4 is birth date, 5 is sex, 21 and 22 are the first specimen id, 23
            // is the current time, 24 is N, 26 is the sample type word, and 27 and 28 are LAB.
            // Only the first patient and first order are used.
            for (int i = 1; i < 29; i++)
            {
                pb.WriteString("DSP|"+i.ToString()+"||");

                switch (i)
                {
                    case 1:
                    case 2:
                        pb.WriteString("|||");
                        pb.Write((byte)13);
                        continue;

                    case 3:
                        string DSP3 = header.Storage.Header.Patients[0].f06_Patient.c02_FirstName + " " + header.Storage.Header.Patients[0].f06_Patient.c01_LastName;
                        pb.WriteString(DSP3 + "|||");
                        pb.Write((byte)13);
                        continue;

                    case 4:
                        string DSP4 = header.Storage.Header.Patients[0].f08_DOB.ToString("yyyyMMddHHmmss");
                        pb.WriteString(DSP4 + "|||");
                        pb.Write((byte)13);
                        continue;

                    case 5:
                        string DSP5 = header.Storage.Header.Patients[0].f09_Sex;
                        pb.WriteString(DSP5 + "|||");
                        pb.Write((byte)13);
                        continue;
                    
                    case 21:
                        string DSP21 = header.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds[0];
                        pb.WriteString(DSP21 + "|||");
                        pb.Write((byte)13);
                        continue;

                    case 22:
                        string DSP22 = header.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds[0];
                        pb.WriteString(DSP22 + "|||");
                        pb.Write((byte)13);
                        continue;

                    case 23:
                        string DSP23 = DateTime.Now.ToString("yyyyMMddHHmmss");
                        pb.WriteString(DSP23 + "|||");
                        pb.Write((byte)13);
                        continue;

                    case 24:
                        pb.WriteString( "N|||");
                        pb.Write((byte)13);
                        continue;

                    case 26:
                        // Reverses the mapping from result building: SRM becomes serum, URN
                        // becomes urine, and any other code gives an empty value.
                        switch (header.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType)
                        {
                            case ("SRM"):
                                pb.WriteString("serum|||");
                                break;
                            case ("URN"):
                                pb.WriteString("urine|||");
                                break;
                            default:
                                pb.WriteString("|||");
                                break;
                        }
                        pb.Write((byte)13);
                        continue;

                    case 27:
                    case 28:
                        pb.WriteString("LAB|||");
                        pb.Write((byte)13);
                        continue;

                    case 25:
                    default:
                        pb.WriteString("|||");
                        pb.Write((byte)13);
                        continue;
                }
            }

            // Test lines continue after the fixed block. With three test ids, they go out as DSP
            // 29, 30 and 31, each holding the test code.
            int cnt = 29;
            foreach (xAstmTestInfo thisTest in header.Storage.Header.Patients[0].Orders[0].f05_TestIds)
            {
                pb.WriteString("DSP|" + cnt.ToString()+"||");
                cnt++;
                pb.WriteString(thisTest.c04_TestCode + "^^^|||");
                pb.Write((byte)13);
            }

            pb.WriteString("DSC||");
            pb.Write((byte)13);

            // Ends the MLLP-style frame with 0x1C 0x0D, the same pattern getFrame looks for on
            // input.
            pb.Write((byte)28);
            pb.Write((byte)13);

            int AckDelay = 500;       // default 500 milliseconds
            if (m_params.ContainsKey("ack_delay"))
            {
                string ackDelString = m_params["ack_delay"];
                if (!Int32.TryParse(ackDelString, out AckDelay))
                {
                    AckDelay = 500;
                }
            }

            Thread.Sleep(AckDelay);
            m_log.Debug("Sending Order Response to Mindray Query request\n" + pb.ToString());
            this.WriteDataToConnector(m_ResourceUid, pb);
            // Reports the original routed order as downloaded. The status uses that order's
            // MessageUid, which was kept in the queue entry.
            this.SendStatusMessage(header.MessageUid, kvStatusCode.kvScSuccessful, "Download Successful", kvErrorCode.kvEcNONE, null);
        }

        private void ProcessNextMessage()
        {

        }
    }
}
