/*
 * Translates between an analyzer that speaks HL7 v2.3.1 in MLLP frames (0x0b start, 0x1C 0x0d end)
 * and the framework's xASTM messages. Bytes from the connector collect in Buffer. getFrame cuts
 * one frame at a time into the segment strings in lines, and generateASTM dispatches on the MSH
 * message type; both run inside HandleMessage(xmDataAvailable)'s lock. Result messages are
 * acknowledged, then converted by ProcessResults into an xASTM blob posted to the data server.
 * Query messages are answered from routed xwmOrder messages queued in m_RoutedMsgBuffer, and
 * vmMutex holds the answered order until an ACK or the timer reports its status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using prineTia.Framework;

namespace prineTia.Translator.BS200
{
    public class QuaritoBS200 : xTranslatorBase
    {
        /// <summary>
        /// Indexes into a segment split on '|'. eMsgType and eMsgSampleType equal the MSH positions
        /// read as mshType and fields[15]. The eControl* values equal the OBR positions read in
        /// ProcessResults' control branch: test code 3, run time 6, name 13, lot 14, level 17,
        /// value 20.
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
        /// States of getFrame's framing. Idle looks for a start byte, Receiving waits for the end
        /// bytes, and Complete means lines holds a whole frame not yet dispatched. Only
        /// HandleMessage moves Complete back to Idle.
        /// </summary>
        public enum eDataState
        {
            None,
            Idle,
            Receiving,
            Complete
        }
        
        /// <summary>
        /// Positions in the '|'-split MSH segment. The MSH field separator is itself MSH-1, so
        /// index n holds MSH-(n+1): 8 is the message type (MSH-9) and 9 is the control id (MSH-10)
        /// that MSA replies echo back.
        /// </summary>
        const int mshControlId = 9;
        const int mshType = 8;



        /// <summary>
        /// Raw connector bytes not yet consumed. Its SyncRoot is the lock shared by HandleMessage
        /// and getFrame.
        /// </summary>
        PacketBuffer Buffer = new PacketBuffer();
        /// <summary>
        /// Segments of the current frame only. Each createList call clears and refills it, so every
        /// getSegmentFields lookup refers to the frame being dispatched.
        /// </summary>
        List<String> lines = new List<String>();
        private eDataState m_DataState = eDataState.Idle;
        private PacketBuffer m_pb = new PacketBuffer();
        /// <summary>
        /// Other segments split so that index n is field n; QRD-8 holds the requested sample id
        /// used to find a queued order.
        /// </summary>
        const int qrdSampleId = 8;


        /// <summary>
        /// Orders received as xwmOrder, backed by a file that is created in the constructor and
        /// read in InitializeTranslator. Query lookups search it, and an acked download removes its
        /// entry.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;
        private SyncList<xAstmQueueEntry> m_DeviceMsgQue = new SyncList<xAstmQueueEntry>();
        /// <summary>
        /// Resource handle passed to every reply write. It is Guid.Empty until xmResourceOpen
        /// arrives and again after xmResourceClosed.
        /// </summary>
        private Guid m_ResourceUid = Guid.Empty;
        /// <summary>
        /// The order whose query response was last sent and awaits an ACK, or null when none is
        /// pending. ProcessQuery sets it; the ACK case, the timer handler and ConnectorError clear
        /// it.
        /// </summary>
        private VarMutex<xAstmQueueEntry> vmMutex = new VarMutex<xAstmQueueEntry>();
        /// <summary>
        /// Owns the Query timer started after each query response; expiry raises
        /// Wait4QueryResponse.
        /// </summary>
        private quaritoBS200_TimerBox m_TimerBox = new quaritoBS200_TimerBox();

        /// <summary>
        /// Advances framing by at most one frame. From Idle it discards bytes before the first 0x0b
        /// so the frame starts at offset 0, which createList and the RemoveRange calls assume; from
        /// Receiving it only looks for 0x1C 0x0d. In Complete neither branch runs, so a parsed
        /// frame is never overwritten before dispatch.
        /// </summary>
        private void getFrame()
        {
            lock (Buffer.SyncRoot)
            {
                if (m_DataState == eDataState.Idle)
                {
                    // No start byte yet: all bytes are kept and the state stays Idle.
                    int SoIdx = Buffer.GetPatternPosition((byte)0x0b);
                    if (SoIdx < 0)
                    {
                        return;
                    }

                    if (SoIdx > 0)
                    {
                        Buffer.RemoveRange(0, SoIdx);
                    }
                    m_DataState = eDataState.Receiving;

                    byte[] PatternBytes = new byte[] { 0x1C, 0x0d };
                    int index = Buffer.GetPatternPosition(0, PatternBytes);

                    //End not found
                    if (index < 0)
                    {
                        // Partial frame: the state stays Receiving, and the next chunk resumes the
                        // end search without rescanning for a start byte.
                        return;

                    }
                    else
                    {
                        
                        createList();

                        // The extra 2 covers the end bytes. Example: with 0x1C at index 40,
                        // RemoveRange(0, 42) drops through the trailing 0x0d and leaves any next
                        // frame at the front.
                        Buffer.RemoveRange(0, (index + 2));
                        m_DataState = eDataState.Complete;
                        

                    }



                }
                else if (m_DataState == eDataState.Receiving)
                {
                    // The search starts at offset 0, where the Idle branch left the start byte.
                    byte[] PatternBytes = new byte[] { 0x1C, 0x0d };
                    int index = Buffer.GetPatternPosition(0, PatternBytes);

                    //End not found
                    if (index < 0)
                    {
                        return;
                    }
                    else
                    {
                        createList();

                        Buffer.RemoveRange(0, (index + 2));
                        m_DataState = eDataState.Complete;


                    }


                }

            }
        }

        /*
         * Remove beginning char 0b to avoid an empty list entry.
         * Strip any return characters that don't belong there in the lists.
         * Add each line to the List<string> lines.
         */
        private void createList()
        {
            int end = Buffer.GetPatternPosition(0, new byte[] { 0x1C, 0x0d });
            // Copies the bytes between the start byte at offset 0 and the 0x1C, then splits on
            // carriage returns, the segment terminator. Example: "MSH|a\rPID|b\r" yields "MSH|a",
            // "PID|b" and a trailing empty string.
            string[] allLines = Buffer.GetRangeCopyAsString(1, end - 1).Split('\r');
            lines.Clear();
            foreach (var line in allLines)
            {

                var newline = line.Replace("\n", "");
                // Dropping lines under three characters guarantees getSegmentFields can take a
                // three-character prefix of every entry without an out-of-range error.
                if (newline.Length < 3) continue;


                lines.Add(newline);

            }


        }


        #region Connecting to ECP

        /// <summary>
        /// The link counts as connected only once xmResourceOpen arrives in reply to this request.
        /// </summary>
        void ConnectToResource()
        {
            LinkState = eLinkState.CommLinkWantConnect;
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Resource open: {0}", xm_.ResourceUid);
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.CommLinkConnected;
        }

        void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Resource closed: {0}", xm_.ResourceUid);
            // Until the resource reopens, replies are written with Guid.Empty as the resource.
            m_ResourceUid = Guid.Empty;
        }

        #endregion

        /// <summary>
        /// Appends each chunk, then dispatches every complete frame already buffered. Because
        /// getFrame is called again after each frame, two frames arriving in one chunk are both
        /// handled in this call. The loop ends once getFrame leaves the state Idle or Receiving.
        /// </summary>
        void HandleMessage(xmDataAvailable xm_)
        {

            lock (Buffer.SyncRoot)
            {
                Buffer.Write(xm_.Data, 0, xm_.Data.Length);

                

                getFrame();

                while (m_DataState == eDataState.Complete)
                {
                    // Reset before dispatch so the following getFrame call can start on the next
                    // frame.
                    m_DataState = eDataState.Idle;
                    PacketBuffer buff = generateASTM();
                    // Null means nothing to forward: an ACK or QRY frame, a control level other
                    // than L/M/H, a result without OBX, or an exception inside generateASTM.
                    if (buff == null) { getFrame(); continue; }
                    byte[] rawMsg = buff.GetRangeCopy(0, buff.Length);
                    var mb = new xwmResults()
                    {
                        SendingEntityUidType = kvKey.Engine,
                        SendingEntityUid = ConfigDb.Instance.EngineUid,
                        RecipientEntityUidType = kvKey.Task,
                        RecipientEntityUid = Guid.Empty,
                        SourceDeviceUid = ModuleUid,
                        BlobType = kvKey.ResultsMessage_xASTM,
                        BinaryBlob = buff.GetRangeCopy(0, buff.Length)
                    };
                    // The serialized xASTM result goes to the server configured as
                    // QuaritoDataServerUid, wrapped as a routed wire message from this module.
                    PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid,mb));
                    getFrame();

                }

            }

        }

        /// <summary>
        /// Only a remote close triggers a reconnect. A local close and other transport errors are
        /// ignored here, and non-transport errors go up to the parent.
        /// </summary>
        void HandleMessage(xmError xm_)
        {
            if (xm_ is xmTransportError)
            {
                xmTransportError xme = xm_ as xmTransportError;
                switch (xme.TransportError)
                {
                    case eTransportError.LocalClosed:
                        break;

                    case eTransportError.RemoteClosed:
                        LinkState = eLinkState.CommLinkDisconnected;
                        ConnectToResource();
                        break;
                }
            }
            else
            {
                PostToParent(xm_);
            }

        }

        /// <summary>
        /// Fails the pending download. It stops the Query timer so the timer cannot report as well,
        /// sends Fail for the message and removes the message from the order queue.
        /// </summary>
        private void ConnectorError()
        {
            m_TimerBox.StopTimer(eBS200Timer.Query);
            if (vmMutex.Value != null)
            {
                if (vmMutex.Value.MessageUid != Guid.Empty) 
                {
                    SendStatusMessage(vmMutex.Value.MessageUid, kvStatusCode.Fail, 
                        "Instrument disconnected before sending an Ack", 
                        kvErrorCode.None, null);
                    m_RoutedMsgBuffer.Remove(vmMutex.Value);
                }
                vmMutex.Value = null;
            }
          
        }
        /// <summary>
        /// Dispatches on the first three characters of the MSH message type; for example, "ORU^R01"
        /// selects ORU. Only ORU can return a buffer, while ACK and QRY act by side effect and
        /// return null, as does any unlisted type. An exception, such as a missing field, is logged
        /// and also yields null.
        /// </summary>
        private PacketBuffer generateASTM()
        {
            m_log.Debug3("Generating ASTM");
            //v2.3.1
            try
            {
                string[] fields = getSegmentFields("MSH");
                if (fields == null || fields.Length < 1)
                {
                    m_log.Error("Missing MSH Segment!");
                    return null;
                }
                //mark: case depends on the name of the segment containing the message type.
                switch(fields[mshType].Substring(0,3))
                {
                    // An ACK ends a download: the timer stops, and the pending order is reported
                    // Done and removed from the queue. With no pending order the ACK is only
                    // logged.
                    case "ACK":
                        Log.Debug3("Mindray Acked Upload of requests");
                        m_TimerBox.StopTimer(eBS200Timer.Query);
                        if (vmMutex.Value != null)
                        {
                            if (vmMutex.Value.MessageUid != Guid.Empty)
                            {
                                SendStatusMessage(vmMutex.Value.MessageUid, kvStatusCode.Done,
                                    "Download Successful, Instrument Acked",
                                    kvErrorCode.None, null);
                                m_RoutedMsgBuffer.Remove(vmMutex.Value);
                            }
                            vmMutex.Value = null;
                        }
                        break;
                    case "ORU":
                        string[] mineLines = lines.ToArray();
                        string mineMsgType = string.Join("\n", mineLines);
                        m_log.Debug("ORM Message Received \n" + mineMsgType);

                        // The reply echoes the incoming MSH fields with only the message type
                        // changed, and MSA returns the incoming control id.
                        PacketBuffer ackReply = new PacketBuffer();
                        fields = getSegmentFields("MSH");
                        
                        ackReply.Write((byte)0x0b);


                        fields[mshType] = "ACK^R01";
                        ackReply.WriteString(String.Join("|", fields));
                        ackReply.Write((byte)0x0d);

                        ackReply.WriteString("MSA|AA|" + fields[mshControlId] + "|Message accepted|||0|");
                        ackReply.Write((byte)0x0d);
                        ackReply.Write((byte)0x1c);
                        ackReply.Write((byte)0x0d);

                        // The acknowledgment is written before conversion, so an ORU whose
                        // conversion fails is still acknowledged.
                        ackNakDelay();

                        m_log.Debug("Sending Ack to Mindray" + ackReply.ToString());
                        WriteDataToConnector(m_ResourceUid, ackReply);

                        return ProcessResults();
                    case "QRY":
                        string[] thisQueryLines = lines.ToArray();
                        string thisQueryMsgType = string.Join("\n", thisQueryLines);
                        m_log.Debug3("QRY Message Received \n" + thisQueryMsgType);
                        
                        // A frame without a QRD segment makes qrd null, so indexing it throws and
                        // the catch below returns null.
                        string[] qrd = getSegmentFields("QRD");
                        string SampleId = qrd[qrdSampleId];
                        var testOrder = xAstmUtil.makeQueue(SampleId, m_RoutedMsgBuffer);

                        // Check that you have an order queued up already
                            //If yes: 
                            //          Add the order to the message list and then send an acknowledgement
                            //          and a list of tests requested
                            //If no: Send a NAK
                        if (testOrder != null)
                        {
                            // A match leads to two writes: the QCK acceptance from sendAck, then
                            // the DSR data from ProcessQuery. With ackNakDelay's sleep first, each
                            // write sleeps ack_delay, so the DSR leaves after three delays.
                            m_DeviceMsgQue.Add(testOrder);
                            ackNakDelay();
                            sendAck(qrd);
                            ProcessQuery(testOrder);
                        }
                        else
                        {
                            // No queued order for the sample id: sendNak answers with QAK status
                            // NF.
                            sendNak(qrd);
                        }
                        break;

                }

            }
            catch (Exception e)
            {
                m_log.Error("Exception: " + e.Message + "\nStackTrace" + e.StackTrace.ToString());
            }
            return null;
        }

        /// <summary>
        /// Sleeps for the ack_delay module parameter in milliseconds, or 500 if it is absent. The
        /// reset is needed because a failed TryParse sets the out value to 0: "250" gives 250 ms
        /// and "abc" gives 500. Callers run inside HandleMessage's lock, so newly received data
        /// waits out the sleep.
        /// </summary>
        private void ackNakDelay()
        {
            int ack_ms_rate = 500;
            if (m_params.ContainsKey("ack_delay"))
            {
                string val = m_params["ack_delay"];
                if (!int.TryParse(val, out ack_ms_rate))
                {
                    ack_ms_rate = 500;
                }

            }

        

            System.Threading.Thread.Sleep(ack_ms_rate);
        }

        /// <summary>
        /// Builds the not-found reply from the current frame's MSH, not from the argument. It sends
        /// the echoed MSH with type ACK^R01, MSA accepting the control id, ERR, then QAK|SR|NF|,
        /// written after the same ack_delay sleep.
        /// </summary>
        private void sendNak(string[] fields)
        {
            m_log.Debug("No order for requested Sample Id");
            PacketBuffer nakReply = new PacketBuffer();
            fields = getSegmentFields("MSH");
            nakReply.Write((byte)0x0b);

            
            fields[mshType] = "ACK^R01";
            nakReply.WriteString(String.Join("|", fields));
            nakReply.Write((byte)0x0d);

            nakReply.WriteString("MSA|AA|" + fields[mshControlId] + "|Message accepted|||0|");
            nakReply.Write((byte)0x0d);

            nakReply.WriteString("ERR|0|");
            nakReply.Write((byte)0x0d);

            nakReply.WriteString("QAK|SR|NF|");
            nakReply.Write((byte)0x0d);

            nakReply.Write((byte)0x1c);
            nakReply.Write((byte)0x0d);

            int ack_ms_rate = 500;
            if (m_params.ContainsKey("ack_delay"))
            {
                string val = m_params["ack_delay"];
                if (!int.TryParse(val, out ack_ms_rate))
                {
                    ack_ms_rate = 500;
                }

            }



            System.Threading.Thread.Sleep(ack_ms_rate);
            m_log.Debug("Sending Not Found Ack\n" + nakReply.ToString());
            WriteDataToConnector(m_ResourceUid, nakReply);
        }
        /// <summary>
        /// Accepts a query with a fixed QCK^Q02 MSH whose index 6, its timestamp, gets the local
        /// time. MSA with the query's control id, ERR and QAK|SR|OK| follow. The argument is
        /// replaced by the frame's MSH fields.
        /// </summary>
        private void sendAck(string[] fields)
        {
            m_log.Debug3("Found an Order for MindRay Query");
            
            PacketBuffer ackReply = new PacketBuffer();
            fields = getSegmentFields("MSH");
            ackReply.Write((byte)0x0b);

            string initialMessage = "MSH|^~\\&|||Nova-Host|xLab|20070723170707||QCK^Q02|1|P|2.3.1||||||ASCII|||";
            var degeneralized = initialMessage.Split('|');
            degeneralized[6] = DateTime.Now.ToString("yyyyMMddHHmmss");

            ackReply.WriteString(String.Join("|", degeneralized));
            ackReply.Write((byte)0x0d);

            ackReply.WriteString("MSA|AA|" + fields[mshControlId] + "|Message accepted|||0|");
            ackReply.Write((byte)0x0d);

            ackReply.WriteString("ERR|0|");
            ackReply.Write((byte)0x0d);

            ackReply.WriteString("QAK|SR|OK|");
            ackReply.Write((byte)0x0d);

            ackReply.Write((byte)0x1c);
            ackReply.Write((byte)0x0d);

            int ack_ms_rate = 500;
            if (m_params.ContainsKey("ack_delay"))
            {
                string val = m_params["ack_delay"];
                if (!int.TryParse(val, out ack_ms_rate))
                {
                    ack_ms_rate = 500;
                }

            }



            System.Threading.Thread.Sleep(ack_ms_rate);
            m_log.Debug3("Sending Ack for Mindray Query\n" + ackReply.ToString());
            WriteDataToConnector(m_ResourceUid, ackReply);
        }
        /// <summary>
        /// Returns the first segment in lines with the given name, split on '|', or null if none
        /// matches. Only the first match is found, so with repeated segments such as several OBX
        /// the later ones are never seen.
        /// </summary>
        public string[] getSegmentFields(string segmentName)
        {
            var result = lines.Find(s => s.Substring(0, segmentName.Length) == segmentName);
            if (!string.IsNullOrEmpty(result))
            {
                return result.Split('|');
            }
            return null;
        }

        /// <summary>
        /// The dynamic cast makes overload resolution happen at run time on the actual message
        /// type, so each xm* type reaches its own HandleMessage. An xmTransportError reaches the
        /// xmError overload, the most specific one here.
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
            var msg = new xmDeviceInfoAvailable(ModuleUid);
            msg.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Analyzer,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(msg);
        }

        /// <summary>
        /// Queues routed orders for later queries. The xwmOrder blob is deserialized and stored
        /// with its message id and assembly-qualified type name. A blob that fails to deserialize
        /// is logged and dropped, and other wire message types are ignored.
        /// </summary>
        void HandleMessage(xmRoutedWireMessage xm_)
        {
            if (xm_.xwmMessage is xwmOrder) {
                var x = xm_.xwmMessage as xwmOrder;
                var pb = new PacketBuffer(x.BinaryBlob, false);
                var xst = new xAstmStorage();
                if (!xst.Deserialize(pb, true))
                {
                    m_log.Error($"Unable to deserilize ASTM from {x.GetType()}, {x.MessageUid.ToString()}");
                    return;
                }
                var astm = new xAstmQueueEntry()
                {
                    ContainerXwmType = x.GetType().AssemblyQualifiedName,
                    MessageUid = x.MessageUid,
                    Storage = xst,
                };
                m_RoutedMsgBuffer.Add(astm);
            }
        }
       
        /// <summary>
        /// Sends the DSR^Q03 response for a matched order, using only its first patient and that
        /// patient's first order. The frame holds MSH, MSA, ERR, QAK OK, the echoed QRD, a QRF with
        /// current times, DSP 1 to 28 for sample data, one DSP per test from 29, and DSC. After the
        /// write the entry becomes pending and the Query timer starts.
        /// </summary>
        private void ProcessQuery(xAstmQueueEntry qe)
        {
            xAstmQueueEntry onePatient = qe;
            string[] fields = getSegmentFields("MSH");
             PacketBuffer queryResponses = new PacketBuffer();
            queryResponses.Write((byte)0x0b);

            string initialMessage = "MSH|^~\\&|||Nova-Host|xLab|";
            
            queryResponses.WriteString(initialMessage);
            string time = DateTime.Now.ToString("yyyyMMddHHmmss");
            queryResponses.WriteString(time);
            queryResponses.WriteString("||DSR^Q03|1|P|2.3.1||||||ASCII|||");
            queryResponses.Write((byte)0x0d);

            queryResponses.WriteString("MSA|AA|" + fields[mshControlId] + "|Message accepted|||0|");
            queryResponses.Write((byte)0x0d);

            queryResponses.WriteString("ERR|0|");
            queryResponses.Write((byte)0x0d);

            queryResponses.WriteString("QAK|SR|OK|");
            queryResponses.Write((byte)0x0d);

            

            string[] qrd = getSegmentFields("QRD");

            // Rejoining the split QRD reproduces the received segment unchanged.
            string sample_id = string.Join("|", qrd);
            queryResponses.WriteString(sample_id);
            queryResponses.Write((byte)0x0d);

            string QRF = "QRF|xLab|20070723170749|20070723170749|||RCT|COR|ALL||";
            string[] degeneralized = QRF.Split('|');
            // Indexes 2 and 3 of the split QRF template are its two timestamp fields; both get the
            // current local time.
            degeneralized[2] = DateTime.Now.ToString("yyyyMMddHHmmss");
            degeneralized[3] = DateTime.Now.ToString("yyyyMMddHHmmss");
            QRF = String.Join("|", degeneralized);
            queryResponses.WriteString(QRF);
            queryResponses.Write((byte)0x0d);

            // Each line has the form DSP|n||value|||, and the switch supplies the value for
            // position n, empty when unlisted. For example, position 24 yields DSP|24||N|||.
            for(int DSPind = 1; DSPind < 29; DSPind++)
            {
                queryResponses.WriteString("DSP|" + DSPind + "||");
            
                switch(DSPind)
                {
                    /*1 = user protocol, (currently I pass back user protocol in testIds)
                      2 = over count, NA
                      3 = patient name, full name, (pid)
                      4 = dob, pid
                      5 = sex, pid
                        6,7,8,9,10,11,12,13,14,15,16,17,18,19 = NA (addit to header - 10-19 addl header fields), 
                        (Used to default)
                      20 = collect datetime esc
                      21 = Sample id
                      22 = Sample barcode
                      23 = Sample Collect Datetime
                      24 = Send sample barcode flag (used to be EMP), 
                      25 = unknown, 
                      26 = Sample type app*
                      27 = unknown, 
                      28 = unknown
                     */
                    case 1:
                    // Case 1 falls through to case 2, so both carry an empty value.
                    case 2:
                        queryResponses.WriteString("|||");
                        queryResponses.Write((byte)0x0d);
                        continue;
                    case 3:
                        // The name is sent as first name, a space, then last name.
                        string name = onePatient.Storage.Header.Patients[0].f06_Patient.c02_FirstName + " " +
                        onePatient.Storage.Header.Patients[0].f06_Patient.c01_LastName;
                        queryResponses.WriteString(name + "|||");
                        queryResponses.Write((byte)0x0d);
                        continue;
                    case 4:
                        string dob = onePatient.Storage.Header.Patients[0].f08_DOB.ToString("yyyyMMddHHmmss");
                        queryResponses.WriteString(dob + "|||");
                        queryResponses.Write((byte)0x0d);
                        continue;
                    case 5:
                        string sex = onePatient.Storage.Header.Patients[0].f09_Sex;
                        queryResponses.WriteString(sex + "|||");
                        queryResponses.Write((byte)0x0d);
                        continue;
                    case 21:
                        // Positions 21 and 22 both carry the order's first specimen id.
                        string spec_id = onePatient.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds[0];
                        queryResponses.WriteString(spec_id + "|||");
                        queryResponses.Write((byte)0x0d);
                        continue;
                    case 22:
                        string barcodeid = onePatient.Storage.Header.Patients[0].Orders[0].f03_SpecimenIds[0];
                        queryResponses.WriteString(barcodeid + "|||");
                        queryResponses.Write((byte)0x0d);
                        continue;
                    case 23:
                        // The collection time sent is the current time, not a value taken from the
                        // order.
                        string SampleCollctTS = DateTime.Now.ToString("yyyyMMddHHmmss");
                        queryResponses.WriteString(SampleCollctTS + "|||");
                        queryResponses.Write((byte)0x0d);
                        continue;
                    case 24:
                        queryResponses.WriteString("N|||");
                        queryResponses.Write((byte)0x0d);
                        continue;
                    case 26:
                        // Maps the order's specimen code back to the instrument's words, the
                        // reverse of ProcessResults; any other code leaves the value empty.
                        switch(onePatient.Storage.Header.Patients[0].Orders[0].f16_SpecimenDescriptor.c01_SpecimenType)
                        {
                            case "SRM":
                                queryResponses.WriteString("serum|||");
                                break;
                            case "URN":
                                queryResponses.WriteString("urine|||");
                                break;
                            default:
                                queryResponses.WriteString("|||");
                                break;
                        }
                        queryResponses.Write((byte)0x0d);
                        continue;
                    case 27:
                    case 28:
                        queryResponses.WriteString("LAB|||");
                        queryResponses.Write((byte)0x0d);
                        continue;
                    default:
                        queryResponses.WriteString("|||");
                        queryResponses.Write((byte)0x0d);
                        continue;
                    
                }
            }
            //start of tests desired (App Code usually, or the analyte)
            int tiind = 29;
            // Tests are numbered from 29 in order: tests ALB and GLU produce DSP|29||ALB^^^||| and
            // DSP|30||GLU^^^|||.
            foreach(xAstmTestInfo ti in onePatient.Storage.Header.Patients[0].Orders[0].f05_TestIds)
            {
                queryResponses.WriteString("DSP|" + tiind + "||");
                tiind++;
                queryResponses.WriteString(ti.c04_TestCode + "^^^|||");
                queryResponses.Write((byte)0x0d);
            }

            queryResponses.WriteString("DSC||");
            queryResponses.Write((byte)0x0d);
            queryResponses.Write((byte)0x1c);
            queryResponses.Write((byte)0x0d);
            

            int ack_ms_rate = 500;
            if (m_params.ContainsKey("ack_delay"))
            {
                string val = m_params["ack_delay"];
                if (!int.TryParse(val, out ack_ms_rate))
                {
                    ack_ms_rate = 500;
                }

            }

            System.Threading.Thread.Sleep(ack_ms_rate);
            m_log.Debug("Sending Order Response to Mindray Query request\n" + queryResponses.ToString());
            // The entry becomes the pending download, which the next ACK reports as Done or the
            // timer handler as Fail.
            vmMutex.Value = qe;
            WriteDataToConnector(m_ResourceUid, queryResponses);

            // The timer runs from after the write, with the period set in InitializeTranslator.
            m_TimerBox.StartTimer(eBS200Timer.Query);

        }
        /// <summary>
        /// Converts the current ORU frame into one xASTM record (one patient, one order, one
        /// result) serialized into a new buffer. When MSH index 15 is "2", the data comes from OBR
        /// alone as a control result; otherwise PID, OBR and the first OBX supply a patient result.
        /// Returns null for an unknown level, a bad run time or a missing OBX.
        /// </summary>
        private PacketBuffer ProcessResults()
        {
            var xst = new xAstmStorage();
            var hdr = xst.Header;
            hdr.f12_ProcessingID = "P";
            hdr.f05_SenderId.Add("BS200");
            hdr.f14_Timestamp = DateTime.Now;
            var patient = new xAstmPatient(xst);
            hdr.Patients.Add(patient);
            string[] fields = getSegmentFields("MSH");

            if(fields[15] == "2")
            {
                //dbgtrace Mindray response QC 
                fields = getSegmentFields("OBR");

                // Control level L, M or H maps to patient type 10, 11 or 12; any other level
                // discards the frame.
                switch (fields[17])
                {
                    case "L":
                        patient.f36x_PatientType = "10";
                        break;
                    case "M":
                        patient.f36x_PatientType = "11";
                        break;
                    case "H":
                        patient.f36x_PatientType = "12";
                        break;
                    default:
                        return null;
                }

                patient.f04_LabId = fields[14].Trim();
                patient.f06_Patient.c01_LastName = fields[13].Trim();


                var order = new xAstmOrder(xst);
                patient.Orders.Add(order);
                // The specimen id is characters 5 to 14 of the run time plus the trimmed OBR-14:
                // run time YYYYMMDDhhmmss with OBR-14 "L7" gives MMDDhhmmssL7. A shorter run time
                // throws, and generateASTM logs it and returns null.
                string dtm = fields[6].Substring(4, 10) + fields[14].Trim();
                order.f03_SpecimenIds.Add(dtm);
                order.f05_TestIds.Add(new xAstmTestInfo(xst){ c04_TestCode = fields[3].Trim() });
                var result = new xAstmResult(xst);
                order.Results.Add(result);
                result.f03_TestIds.Add(new xAstmTestInfo(xst){ c04_TestCode = fields[3].Trim() });
                result.f04_ResulValues.Add(fields[20]);
                result.f09_ResultStatus = "F";

                DateTime dt = DateTime.MinValue;
                // The run time must be exactly yyyyMMddHHmmss in the invariant culture, or no
                // result is produced.
                if (!DateTime.TryParseExact(fields[6], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    Log.Error("Invalid Run Date Format:  Received -  " + fields[6]);
                    return null;
                }
                result.f13_CompletedTimestamp = dt;

                
                var buffA = new PacketBuffer();
                xst.Serialize(buffA);
                return buffA;
            }

            // Patient path: PID-2 becomes the practice id and OBR-2 the specimen id.
            fields = getSegmentFields("PID");
            patient.f03_PracticeId = fields[2].Trim();

            var order1 = new xAstmOrder(xst);
            patient.Orders.Add(order1);
            fields = getSegmentFields("OBR");
            order1.f03_SpecimenIds.Add(fields[2].Trim());
            order1.f06_Priorities.Add("R");
            order1.f12_ActionCode = "N";
            // OBR-16 must be exactly "serum" or "urine", case-sensitive; anything else, including
            // an empty field, is recorded as SRM.
            switch (fields[16])
            {
                case "serum":
                    order1.f16_SpecimenDescriptor.c01_SpecimenType = "SRM";
                    break;
                case "urine":
                    order1.f16_SpecimenDescriptor.c01_SpecimenType = "URN";
                    break;
                default:
                    order1.f16_SpecimenDescriptor.c01_SpecimenType = "SRM";
                    break;
            }

            order1.f23_ResultsReportTimestamp = DateTime.Now;
            order1.f26_RecordType = "F";


            //order result stuff
            
            fields = getSegmentFields("OBX");
            // Only the first OBX is read, because getSegmentFields returns the first match.
            // Without one the frame yields nothing to forward.
            if (fields == null)
            {
                Log.Debug("Record received without an OBX segment, no results to report");
                return null;
            }
            int seq = 1;
            var result1 = new xAstmResult(xst);
            order1.Results.Add(result1);
            result1.f02_SequenceNr = seq++;
            var tstId = new xAstmTestInfo(xst);
            tstId.c04_TestCode =fields[3].Trim();
            result1.f03_TestIds.Add(tstId);
            result1.f04_ResulValues.Add(fields[5]); //For Mindray, this double as ChemFlags*.
            result1.f05_Units = fields[6].Trim();;
            result1.f09_ResultStatus = "F";
            // The start time reuses the local time stamped as the report time, not a time from the
            // message.
            result1.f12_StartedTimestamp = order1.f23_ResultsReportTimestamp;
            
            var buff = new PacketBuffer();
            xst.Serialize(buff);
            return buff;

        }

        #region Construction / Destruction / Run

        /// <summary>
        /// The queue file is named after the module: module "Chem1" gives Chem1-queue.db in the
        /// configured database directory.
        /// </summary>
        public QuaritoBS200(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir  , ModuleName + "-queue.db"));
        }

        /// <summary>
        /// The handler is subscribed and the period set before Init because CreateTimer receives
        /// the event's delegate as it stands at that call. A handler added later would not be
        /// passed.
        /// </summary>
        protected override void InitializeTranslator()
        {
            m_RoutedMsgBuffer.ReadFromDisk();
            m_TimerBox.Wait4QueryResponse += M_TimerBox_Wait4QueryResponse;
            m_TimerBox.timeout_Period = 10;
            m_TimerBox.Init();
            vmMutex.Value = null;

        }
       
        /// <summary>
        /// The finally block leaves the state Disconnected even if setting WantDisconnect throws.
        /// </summary>
        protected override void DestroyTranslator()
        {
            try
            {
                LinkState = eLinkState.CommLinkWantDisconnect;
            }
            finally
            {
                LinkState = eLinkState.CommLinkDisconnected;
            }
        }
        /// <summary>
        /// Query-response timeout: reports Fail for the pending order and clears it. Unlike the ACK
        /// case and ConnectorError, it leaves the entry in m_RoutedMsgBuffer.
        /// </summary>
        private void M_TimerBox_Wait4QueryResponse(object sender, EventArgs e)
        {
            if (vmMutex.Value != null)
            {
                if (vmMutex.Value.MessageUid != Guid.Empty)
                {
                    SendStatusMessage(vmMutex.Value.MessageUid, kvStatusCode.Fail,
                        "Instrument failed to Ack Download",
                        kvErrorCode.None, null);
                }
                vmMutex.Value = null;
            }
        }

        #endregion
      

    }
    /// <summary>
    /// Wraps the single Query timer. Set timeout_Period and subscribe to Wait4QueryResponse before
    /// calling Init.
    /// </summary>
    public class quaritoBS200_TimerBox : xTimerBox<eBS200Timer>
    {
        
        public event EventHandler<EventArgs> Wait4QueryResponse;
        public int timeout_Period;
        public void Init()
        {
            CreateTimer(eBS200Timer.Query, timeout_Period, Wait4QueryResponse);
        }
    }
    /// <summary>
    /// Timer keys for the timer box; only Query is created.
    /// </summary>
    public enum eBS200Timer
    {
        None,
        Query
    }
}
