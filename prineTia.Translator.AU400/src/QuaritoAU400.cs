/*
 * Connects a Beckman AU analyzer link to the message framework by queuing routed ASTM orders on
 * disk and by parsing, acknowledging and answering the analyzer's STX/ETX frames. Framework
 * messages arrive through ReceiveMessage, which dispatches on runtime type to HandleMessage
 * overloads that open the resource, track link state and queue orders, while raw bytes go to
 * HandleNewData. HandleNewData buffers bytes until a full frame arrives and ACKs it. It then
 * answers a sample query with an order frame built by auOrder (or an SE frame when nothing
 * matches), or turns a result frame into xwmResults through auResults and posts it on. Every
 * outbound data frame is kept for resending on NAK, and lineStatus records whether an ACK/NAK is
 * awaited. Initialize must run before data arrives, since it sets the writer and callback used for
 * sending, loads field widths and reloads the queue from disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using prineTia.Framework;

namespace prineTia.Translator.AU400
{
    /// <summary>
    /// Implements the outbound QUARITO processing for recipients fed by the Beckman AU400/640
    /// </summary>
    public class QuaritoAU400 : xTranslatorBase, IAuCallBack
    {
        #region private members
        /// <summary>
        /// Callback that supplies the resource Guid for each write. The driver Initialize overload
        /// sets it to this object, so ProvideResourceUid returns m_ResourceUid.
        /// </summary>
        private IAuCallBack m_cb = null;
        /// <summary>
        /// Translator whose WriteDataToConnector carries every outbound frame and control
        /// character; set in the driver Initialize overload.
        /// </summary>
        private xTranslatorBase m_trans = null;
        /// <summary>
        /// Accumulates incoming bytes across HandleNewData calls until STX, ETX and the checksum
        /// byte after it are present. It is cleared after each frame is handled, on discard and on
        /// exception.
        /// </summary>
        private PacketBuffer m_pb = new PacketBuffer(); // Message Storage
        /// <summary>
        /// Copy of the last data frame sent, replayed by resendDataWithLog on NAK. It is null until
        /// the first send, but lineStatus only becomes Wait4AckNak after sendDataWithLog has filled
        /// it.
        /// </summary>
        PacketBuffer m_pb_last  = null;
        /// <summary>
        /// NAK counter for the current frame, where -1 means no resend yet. It is incremented
        /// before the comparison, so three NAKs are resent (counter 0, 1, 2) and the fourth gives
        /// up.
        /// </summary>
        private int m_resendCount = -1;
        SyncList<PacketBuffer> m_FramesToDevice = new SyncList<PacketBuffer>();
        
        // LIS message handling
        VarMutex<xAstmQueueEntry> vmMsg = new VarMutex<xAstmQueueEntry>();

        #region AU handling

        /// <summary>
        /// Field widths read from parameters in the driver Initialize overload and used by
        /// auResults to slice result frames.
        /// </summary>
        int m_sampleIdLength = 0; // sample id length
        int m_ReagentBottle = 0; // reagent bottle
        int m_ResultLength = 0; // result length
        int m_TestLength = 0; // test code length

        /// <summary>
        /// Either Idle or Wait4AckNak. HandleNewData checks it to decide whether the first byte of
        /// incoming data is a reply to the last frame sent.
        /// </summary>
        private eauLineStatus m_lineStatus = eauLineStatus.Idle;
        /// <summary>
        /// Orders waiting for an analyzer query. The list is persisted to a per-module file and
        /// reloaded by Initialize, and an entry is removed once it has been downloaded.
        /// </summary>
        private DiskBackedSyncList<xAstmQueueEntry> m_RoutedMsgBuffer;           // External Message Storage
        #endregion

        #endregion

        #region public members

        /// <summary>
        /// Guid of the open resource. It is set by xmResourceOpen and reset to Guid.Empty on
        /// xmResourceClosed, and every write to the connector addresses it.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;

        #endregion

        #region constructor and destructor

        public QuaritoAU400(
            xModule module_,
            xParamDictionary params_,
            IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
            // The queue file is DatabaseDir/<ModuleName>-queue.db, so each module instance keeps
            // its own queue.
            m_RoutedMsgBuffer = new DiskBackedSyncList<xAstmQueueEntry>(m_log, Path.Combine(ConfigDb.Instance.DatabaseDir, ModuleName + "-queue.db"));
        }

        public override void Initialize(xIMessageQueHandler parent_)
        {
            base.Initialize(parent_);

            // Passes this object as both translator and callback, so writes go through this
            // translator's connector and use the resource Guid tracked here. The call also loads
            // the field widths and resets lineStatus to Idle.
            Initialize(this, this, m_params);
            // Restores orders queued before a restart so they can still be answered when the
            // analyzer queries for them.
            m_RoutedMsgBuffer.ReadFromDisk();
            if (m_params["download_type"] != "QueryBased")
            {
                List<xAstmQueueEntry> orders = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);
            }

        }

        public override void Destroy()
        {
            base.Destroy();
            // Marks the link as down after base teardown.
            LinkState = eLinkState.Disconnected;
        }
        #endregion

        #region status and utility methods

        void ConnectToResource()
        {
            // Connecting lasts until xmResourceOpen sets Connected or a transport error sets
            // Disconnected.
            LinkState = eLinkState.Connecting;
            m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }
        #endregion

        #region primary methods

        /// <summary>
        /// No-op, together with OnCompleteMessage below: nothing here reacts to these callbacks.
        /// </summary>
        void IAuCallBack.OnCompleteMessageSent()
        {
            
        }

        /// <summary>
        /// Returns Guid.Empty before the resource opens and after it closes.
        /// </summary>
        Guid IAuCallBack.ProvideResourceUid()
        {
            return m_ResourceUid;
        }
        void IAuCallBack.OnCompleteMessage()
        {
        }

        #endregion

        #region message handling

        /// <summary>
        /// Re-implements the base translator receive handler to direct messages to appropriate methods
        /// </summary>
        /// <param name="xm_">Message from owner's message queue</param>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            // dynamically call the appropriate method for this message class
            HandleMessage((dynamic)xm_);
        }

        /// <summary>
        /// Starts the connection to the resource
        /// </summary>
        /// <param name="xm_"> Unused</param>
        private void HandleMessage(xmRun xm_)
        {
            ConnectToResource();
        }

        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug4("Connected");
            // Every later write uses this Guid through ProvideResourceUid.
            m_ResourceUid = xm_.ResourceUid;
            LinkState = eLinkState.Connected;

        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            // ProvideResourceUid returns Guid.Empty from here until the next xmResourceOpen.
            m_ResourceUid = Guid.Empty;
            LinkState = eLinkState.Disconnected;

        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            // Raw bytes from the resource go straight to the frame parser.
            this.HandleNewData(xm_.Data);
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Replies to the parent with this module's identity, reporting it as a translator.
            xmDeviceInfoAvailable odi = new xmDeviceInfoAvailable(this.ModuleUid);
            odi.DevInfo = new DeviceInfo
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.Translator,
                DeviceName = this.ModuleName,
                DeviceDesc = this.m_module.description
            };
            PostToParent(odi);
        }

        /// <summary>
        /// Queues routed orders for download according to the configured download type
        /// </summary>
        /// <param name="xm_">Routed wire message</param>
        private void HandleMessage(xmRoutedWireMessage xm_)
        {
            // handle routed message forwarded from TDC by determining type and throw away if required
            if (xm_.xwmMessage is xwmOrder)
            {
                // Only xwmOrder payloads are handled; every other routed wire message type is
                // ignored.
                xwmOrder order = xm_.xwmMessage as xwmOrder;
                // Restore the ASTM storage object from the embedded binary blob
                //
                PacketBuffer pb = new PacketBuffer(order.BinaryBlob, false);
                // The blob is parsed into ASTM records here, so the later lookups by specimen ID
                // work on the parsed structure.
                xAstmStorage storage = new xAstmStorage();

                // Deserialize using the new parsing logic which incorporates the parsing and validation
                // of the individual FieldDef members corresponding to their AstmFieldDefOffset
                // 
                if (storage.Deserialize(pb, true) == false)
                {
                    // An order whose blob cannot be deserialized is logged and dropped, and no
                    // status goes back to its sender.
                    m_log.Error(string.Format("Unable to deserilize ASTM from {0}, {1}", order.GetType(), order.MessageUid));
                    return;
                }

                // add record to be sent
                xAstmQueueEntry qe = new xAstmQueueEntry()
                {
                    ContainerXwmType = order.GetType().AssemblyQualifiedName,
                    MessageUid = order.MessageUid,
                    Storage = storage
                };

                // If download type is 'QueryBased' or 'manual' or 'auto'   - For now all adds to the queue
                switch (m_params["download_type"])
                {
                    // QueryBased, Auto and Manual all queue the order, and it leaves the queue
                    // only when an analyzer query matches its specimen.
                    case "QueryBased":
                        {
                            //add to queue
                            m_RoutedMsgBuffer.Add(qe);
                            break;
                        }
                    case "Auto":
                        {
                            //add to queue anyways
                            m_RoutedMsgBuffer.Add(qe);
                            break;
                        }
                    case "Manual":
                        {
                            m_RoutedMsgBuffer.Add(qe);
                            break;
                        }
                    // UploadOnly rejects the order back to its sender with ObservationDiscarded
                    // and queues nothing.
                    case "UploadOnly":
                        {
                            // set the error
                            SendStatusMessage(order.MessageUid, kvStatusCode.ObservationDiscarded, "Instrument set to Upload Only");

                            break;
                        }
                    // Any other download_type value drops the order silently.
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Transport errors are handled locally; every other error is passed up to the parent
        /// unchanged.
        /// </summary>
        private void HandleMessage(xmError xm_)
        {
            // process transport loss in the connector
            if (xm_ is xmTransportError)
            {
                xmTransportError te = xm_ as xmTransportError;
                // Transport error kinds other than the two below leave the link state unchanged.
                switch (te.TransportError)
                {
                    case eTransportError.PortUnavailable: // Unrecoverable
                        LinkState = eLinkState.Disconnected;
                        break;
                    // ReadAbort drops the link and immediately starts a new connect.
                    case eTransportError.ReadAbort: // Recoverable
                        LinkState = eLinkState.Disconnected;
                        this.ConnectToResource();
                        break;
                }

            }
            else
                PostToParent(xm_);
        }
        #endregion

        #region driver specifc members

        /// <summary>
        /// Number of characters in the sample ID field of result frames; auResults uses it both to
        /// read the ID and to compute where results start.
        /// </summary>
        public int sampleIdLength
        {
            get { return m_sampleIdLength; }
            set { m_sampleIdLength = value; }

        }

        /// <summary>
        /// Width of the reagent bottle field between test code and result in each result record. It
        /// is 0 by default, which means there is no such field.
        /// </summary>
        public int reagentBottle
        {
            get { return m_ReagentBottle; }
            set { m_ReagentBottle = value; }

        }

        /// <summary>
        /// Width of the result value in each result record.
        /// </summary>
        public int resultLength
        {
            get { return m_ResultLength; }
            set { m_ResultLength = value; }

        }

        /// <summary>
        /// Width of the test code in each result record; it is also part of the record stride.
        /// </summary>
        public int testLength
        {
            get { return m_TestLength; }
            set { m_TestLength = value; }

        }

        /// <summary>
        /// Every change is logged, which traces the ACK/NAK handshake.
        /// </summary>
        public eauLineStatus lineStatus {
            get { return m_lineStatus; }
            set { m_lineStatus = value; m_log.Debug("AU Line Status = " + m_lineStatus.ToString()); }
        }


        //Initialize not in base class
        public void Initialize(xTranslatorBase translator_, IAuCallBack cb_, xParamDictionary params_)
        {
            // handle the params object
            m_cb = cb_;
            m_trans = translator_;
            // Defaults are a 26-character sample ID, no reagent bottle field, 3-digit test codes
            // and 9-character results, which gives a 14-byte result record (9 + 3 + 0 + 2).
            sampleIdLength = m_params.ParamInt("sample_length", "26");
            reagentBottle = m_params.ParamInt("reagent_bottle", "0");
            testLength = m_params.ParamInt("test_digits", "3");
            resultLength = m_params.ParamInt("result_length", "9");
            // Starting Idle means the first received bytes are parsed as a frame, not as a reply.
            lineStatus = eauLineStatus.Idle;

        }
        /// <summary>
        /// Feeds bytes into the frame buffer and handles at most one complete frame per call. Any
        /// exception is logged with its stack trace and discards the buffered bytes.
        /// </summary>
        public void HandleNewData(PacketBuffer pb_)
        {
             
            try
            {
                m_log.Debug4("Data Received from AU:");
                m_log.Debug4(pb_.GetRangeCopyAsString(0, pb_.Length));
                // While a reply is awaited, only the first byte is inspected: 0x06 is ASCII ACK
                // and 0x15 is NAK. An ACK ends the exchange and is not buffered.
                if (lineStatus == eauLineStatus.Wait4AckNak)
                {
                    byte b = pb_.PeekByte();
                    if (b == 6)
                    {
                        m_log.Debug("Received Ack");
                        this.lineStatus = eauLineStatus.Idle;
                        m_resendCount = -1;
                        return;
                    }
                    else if (b == 0x15)
                    {
                        // After three resends, the fourth NAK returns the line to Idle and
                        // abandons the frame.
                        if (++(m_resendCount) > 2)
                        {
                            this.lineStatus = eauLineStatus.Idle;
                            m_resendCount = -1;
                            m_log.Debug("Exceeded Retry Count of 3");
                            return;

                        }
                        // The resend keeps lineStatus at Wait4AckNak and does not reset the
                        // counter, so consecutive NAKs accumulate. Execution then continues, so
                        // the NAK byte also enters the frame buffer, where it is discarded if no
                        // STX is buffered.
                        m_log.Debug("Received Nak");
                        // resend the data to the connector
                        resendDataWithLog();
                    }
                }
                // Reached for any data when Idle, and for a NAK or any other first byte while
                // waiting. The waiting state is not changed here, so a frame received while
                // waiting is still handled.
                m_pb.Write(pb_, 0, pb_.Length);
                // Look for complete input message
                int s_of = m_pb.GetPatternPosition(0x02);
                // Without an STX nothing in the buffer can start a frame, so all of it is dropped.
                if (s_of < 0)
                {
                    // no STX, so clear the buffer and discard any trash
                    m_pb.Clear();
                    return;
                }
                int e_of = m_pb.GetPatternPosition(0x03);
                // An STX has been seen but no ETX yet, so the bytes are kept until more data
                // arrives.
                if (e_of < 0) { return; }
                // A frame is complete once the checksum byte after ETX has arrived. For example,
                // an ETX at index 20 needs a Length of at least 22, and bytes from index 22 on are
                // cut away.
                if (m_pb.Length >= e_of + 2) // complete message
                {
                    m_pb.RemoveRange(e_of + 2, m_pb.Length - (e_of + 2));
                    //Commands sent from AU
                    int idx = Array.IndexOf(auCommands.au_commands, m_pb.GetRangeCopyAsString(1, 2));
                    // Unknown commands are ACKed like known ones and then discarded.
                    if (idx < 0)
                    {
                        m_log.Info("Unknown AU Message received\r\n" + m_pb.GetRangeCopyAsString(0,m_pb.Length));
                        sendControlWithLog(eAstmControlChar.ACK);
                        m_pb.Clear();
                        return;
                    }
                    else
                    {
                        m_log.Debug("AU Command Received:\r\n" + m_pb.GetRangeCopyAsString(0, m_pb.Length));
                        // Every recognized frame is ACKed before it is processed, so the ACK
                        // precedes any reply frame.
                        sendControlWithLog(eAstmControlChar.ACK);
                        string cmd = auCommands.au_commands[idx];
                        switch (cmd)
                        {
                            //Analyzer ready to receive sample data
                            case "RB":
                                m_pb.Clear();
                                break;
                            // RH and Rh are answered with an SE frame and nothing else.
                            case "RH":
                                sendSE();
                                m_pb.Clear();
                                break;
                            case "Rh":
                                sendSE();
                                m_pb.Clear();
                                break;
                            //Send data from Query
                            case "R ":
                                // Sample query: the queued orders are searched for one whose
                                // specimen matches the trimmed sample ID from the query.
                                auQuery query = new auQuery();
                                // Parse the incoming buffer
                                auQuery res = query.deSerailize(m_pb);
                                // Only entries whose container type is xwmOrder are searched, and
                                // the search stops at the first matching order, in queue order.
                                List<xAstmQueueEntry> orders = m_RoutedMsgBuffer.Find(itm => itm.ContainerXwmType == typeof(xwmOrder).AssemblyQualifiedName);                                // use sampleID from query to locate order
                                //look for sampleID in header
                                foreach (xAstmQueueEntry entry in orders)
                                {
                                    xAstmHeader head = entry.Storage.Header;
                                    foreach (xAstmPatient pat in head.Patients)
                                    {
                                        foreach (xAstmOrder ord in pat.Orders)
                                        {
                                            // find the order with ID
                                            if (ord.ContainsSpecimen(res.sampleID.Trim()))
                                            {
                                                // build and send the order message
                                                auOrder order = new auOrder();
                                                // auOrder collects the test codes it cannot send
                                                // instead of throwing; they are logged here and the
                                                // frame is still sent.
                                                PacketBuffer pb = order.serialize(entry, res);
                                                foreach (string err in order.errorlist) m_log.Error(err);
                                                this.sendDataWithLog(pb);
                                                // save the order
                                                m_pb_last = new PacketBuffer();
                                                m_pb_last.Write(pb, 0, pb.Length);
                                                // Completion is reported as soon as the frame is
                                                // written, before the analyzer's ACK arrives.
                                                // Removing the entry means each queued order is
                                                // downloaded at most once.
                                                this.SendStatusMessage(entry.MessageUid, kvStatusCode.ObservationCompletedSuccessfully, "Download Complete");
                                                m_RoutedMsgBuffer.Remove(entry);
                                                m_pb.Clear();
                                                return;
                                            }
                                        }
                                    }
                                }
                                // When no queued order matched, the analyzer gets an SE frame.
                                this.sendSE();
                                m_pb.Clear();
                                break;
                            case "RE":
                                sendSE();
                                m_pb.Clear();
                                break;

                            //Analyzer has transmissions to send
                            case "DB":
                                // DB is only ACKed, and nothing is sent back.
                                m_pb.Clear();
                                return;

                            //Results from AU
                            case "D ":
                                {
                                    // create results message
                                    auResults ars = new auResults();
                                    // auMakeResult turns the whole frame into an ASTM results
                                    // message that is posted to the data server; it returns null
                                    // for frames it cannot parse.
                                    xwmResults rs = ars.auMakeResult(m_pb, this, testLength, m_params);
                                    // post to parent
                                    PostToParent(new xmRoutedWireMessage(
                                           this.ModuleUid,
                                           ConfigDb.Instance.QuaritoDataServerUid,
                                           rs));

                                    m_pb.Clear();
                                    break;
                                }

                            //Results from AU
                            case "DH":
                            // DH, d and dH frames are converted exactly like D frames.
                            case "d ":
                            case "dH":
                                {
                                    // create results message
                                    auResults ars = new auResults();
                                    xwmResults rs = ars.auMakeResult(m_pb, this, testLength, m_params);
                                    // post to parent
                                    PostToParent(new xmRoutedWireMessage(
                                           this.ModuleUid,
                                           ConfigDb.Instance.QuaritoDataServerUid,
                                           rs));

                                    m_pb.Clear();
                                    break;
                                }
                            case "DQ":
                                // create results message
                                {
                                    auResults ars = new auResults();
                                    // QC results use the same converter, which branches on the DQ
                                    // command.
                                    xwmResults rs = ars.auMakeResult(m_pb, this, testLength, m_params);
                                    PostToParent(new xmRoutedWireMessage(
                                           this.ModuleUid,
                                           ConfigDb.Instance.QuaritoDataServerUid,
                                           rs));
                                    m_pb.Clear();
                                    break;
                                }

                            //No more outgoing data from AU
                            case "DE":
                                // End of the analyzer's transmission; only the ACK already sent is
                                // needed.
                                m_pb.Clear();
                                break;

                            // default case
                            default:
                                // The remaining listed commands, such as DR and DA, are ACKed and
                                // discarded.
                                m_pb.Clear();
                                break;

                        }
                    }


                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.StackTrace);
                m_pb.Clear();
            }
        }

        /// <summary>
        /// Replays the saved copy of the last frame to the current resource. It does not change
        /// lineStatus or the retry counter.
        /// </summary>
        private void resendDataWithLog()
        {
            this.m_log.Debug("Resending Data to AU:\r\n" + m_pb_last.GetRangeCopyAsString(0, m_pb_last.Length));
            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), this.m_pb_last);
        }

        private void sendDataWithLog(PacketBuffer pb_)
        {
            // ack_delay is in milliseconds (Thread.Sleep), defaults to 1 and is read again on each
            // send.
            int timeout = m_params.ParamInt("ack_delay", "1");
            System.Threading.Thread.Sleep(timeout);
            this.m_log.Debug("Sending Data to AU:\r\n" + pb_.GetRangeCopyAsString(0, pb_.Length));
            // A fresh buffer is filled with the frame's bytes, so later changes to pb_ do not
            // alter what a NAK resends.
            this.m_pb_last = new PacketBuffer();
            this.m_pb_last.Write(pb_, 0, pb_.Length);
            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), pb_);
            // From here on, the next incoming data is checked for ACK/NAK first, and the counter
            // restarts for this new frame.
            this.lineStatus = eauLineStatus.Wait4AckNak;
            m_resendCount = -1;
        }

        private void sendControlWithLog(eAstmControlChar char_)
        {
            int timeout = m_params.ParamInt("ack_delay", "1");
            System.Threading.Thread.Sleep(timeout);
            this.m_log.Debug("Ack/Nak :" + char_);
            // Control characters do not put the line into Wait4AckNak.
            m_trans.WriteDataToConnector(m_cb.ProvideResourceUid(), char_);
        }

        private void sendSE()
        {
            int timeout = m_params.ParamInt("ack_delay", "1");
            System.Threading.Thread.Sleep(timeout);
            // SE goes through sendDataWithLog, so it is kept for resend and awaits an ACK. The
            // delay is applied twice, once here and once in sendDataWithLog.
            auSE se = new auSE();
            PacketBuffer pb = se.serialize();
            sendDataWithLog(pb);     
        }

        #endregion
    }

    public class auCommands
    {
        /// <summary>
        /// RB appears twice. IndexOf returns the first position, and the switch works on the
        /// string, so both entries get the same handling.
        /// </summary>
        public static string[] au_commands = new[] { "RB", "R ", "RH", "Rh", "RE", "DB", "D ", "DH", "DR", "DA", "d ", "dH", "DQ", "RB", "DE" };

        /// <summary>
        /// XOR of count_ bytes starting at index_, and it throws when that range falls outside the
        /// array. Example for the SE frame over 'S' (0x53), 'E' (0x45) and ETX (0x03): 0x53 ^ 0x45
        /// = 0x16, then 0x16 ^ 0x03 = 0x15.
        /// </summary>
        public static byte auCheckSum(byte[] data_, int index_, int count_)
        {
            // preset
            int j = 0;

            // check parameters
            if ((index_ < 0) || (index_ + count_) > data_.Length)
            {
                throw new Exception("Invalid Index/Count");
            }

            // make the checksum
            for (int i = index_; i < index_ + count_; i++)
            {
                j ^= (int)data_[i];
            }

            // finish the checksum
            return (byte)(j &= 0xFF);

        }
    }

    /// <summary>
    /// ProvideResourceUid is called on every write; the other two members are implemented as no-ops
    /// in this document.
    /// </summary>
    public interface IAuCallBack
    {
        Guid ProvideResourceUid();
        void OnCompleteMessage();
        void OnCompleteMessageSent();
    }

    /// <summary>
    /// Wait4AckNak is entered after each data frame is sent. Idle is restored after an ACK, after
    /// the retry limit and at initialization.
    /// </summary>
    public enum eauLineStatus { Idle, Wait4AckNak }


    /// <summary>
    /// Builds the SE frame: STX, "SE", ETX and a checksum.
    /// </summary>
    public class auSE
    {
        public PacketBuffer serialize()
        {
            // Calculate Checksum
            PacketBuffer pb = new PacketBuffer();
            pb.Write((byte)0x02);
            pb.WriteString("SE");
            pb.Write((byte)0x03);
            //checksum
            try
            {
                // The checksum covers bytes 1 through Length-1, that is, from the command through
                // ETX; if the checksum throws, the method returns null.
                pb.Write(auCommands.auCheckSum(pb.RawUnsafeBuffer, 1, pb.Length - 1));
            }
            catch
            {
                return null;
            }
            return pb;
        }
    }
    /// <summary>
    /// Fields of a sample query frame, read at fixed offsets.
    /// </summary>
    public class auQuery
    {
        public string rack;
        public string cup;
        public string sampleType;
        public string sampleNo;
        public string sampleID;
        /// <summary>
        /// Returns a new instance rather than filling this one. Layout: command at 1–2, rack at
        /// 3–6, cup at 7–8, sample type at 9, sample number at 10–13 and sample ID from 14 up to
        /// ETX; for example, an ETX at index 40 gives a 26-character sample ID.
        /// </summary>
        public auQuery deSerailize(PacketBuffer pb_)
        {
            auQuery q = new auQuery();
            q.rack = pb_.GetRangeCopyAsString(3, 4);
            q.cup = pb_.GetRangeCopyAsString(7, 2);
            q.sampleType = pb_.GetRangeCopyAsString(9, 1);
            q.sampleNo = pb_.GetRangeCopyAsString(10, 4);
            int e_of = pb_.GetPatternPosition(0x03);
            q.sampleID = pb_.GetRangeCopyAsString(14, e_of - 14);
            return q;
        }
    }

    public class auOrder
    {
        public List<string> errorlist = new List<string>();

        /// <summary>
        /// Builds the S order frame that answers a query. The query fields are echoed back,
        /// followed by patient fields and the test codes of the matching order.
        /// </summary>
        public PacketBuffer serialize(xAstmQueueEntry msg_, auQuery query)
        {
            // Calculate Checksum
            PacketBuffer pb = new PacketBuffer();
            pb.Write((byte)0x02);
            pb.WriteString("S ");
            auOrder order = new auOrder();

            // Pack Query returns in Order
            pb.WriteString(query.rack);
            pb.WriteString(query.cup);
            pb.WriteString(query.sampleType);
            pb.WriteString(query.sampleNo);

            //Order TestCodes from the ASTM returned from AU query
            xAstmPatient pat = msg_.Storage.Header.Patients[0];
            // Defaults to the first patient's first order. These indexes must exist or the method
            // throws, and in HandleNewData that exception lands in the catch that clears the
            // buffer.
            xAstmOrder o = msg_.Storage.Header.Patients[0].Orders[0];
            bool found = false;
            // Only the first match is kept; the loops keep running, but found blocks any later
            // match.
            foreach (xAstmPatient p in msg_.Storage.Header.Patients)
            {
                foreach (xAstmOrder po in p.Orders)
                {
                    if (!found && po.ContainsSpecimen(query.sampleID.Trim()))
                    {
                        pat = p;
                        o = po;
                        found = true;
                    }
                }
            }

            // Pack the remaining headers and test codes
            pb.WriteString(query.sampleID);
            // Fixed layout after the sample ID: 4 spaces, "E", one sex character, 5 spaces, then
            // 20-character fields.
            pb.WriteString("".PadRight(4, ' '));    // Fix length
            pb.WriteString("E");
            // An empty or "U" sex value is sent as a single space.
            if (pat.f09_Sex == string.Empty || pat.f09_Sex == "U")
                pb.WriteString(" ");
            else
                pb.WriteString(pat.f09_Sex);
            pb.WriteString("   ");                 //Fix length
            pb.WriteString("  ");                   //Fix length
            // PadRight followed by Substring forces exactly 20 characters: shorter IDs are padded
            // and longer ones truncated.
            pb.WriteString(pat.f03_PracticeId.PadRight(20, ' ').Substring(0, 20));
            // The name is written as Last,First Initial, cut or padded to 20 characters; for
            // example "ABC,DEF G" is 9 characters, so 11 spaces follow it.
            string tmp = pat.f06_Patient.c01_LastName + "," + pat.f06_Patient.c02_FirstName + " " + pat.f06_Patient.c03_Initial;
            if (tmp.Length < 20)
                pb.WriteString(tmp.PadRight(20, ' '));
            else
                pb.WriteString(tmp.Substring(0, 20));
            // Date of birth is written as MM/dd/yyyy (10 characters) padded to 20, and three blank
            // 20-character fields follow.
            pb.WriteString(pat.f08_DOB.ToString("MM/dd/yyyy").PadRight(20, ' '));
            pb.WriteString("".PadRight(20, ' '));
            pb.WriteString("".PadRight(20, ' '));
            pb.WriteString("".PadRight(20, ' '));

            //Test Codes
            foreach (xAstmTestInfo test in o.f05_TestIds)
            {
                // Codes are written back to back with no separator or padding. A code longer than
                // 3 characters is left out and recorded in errorlist, while the frame is still
                // completed.
                if (test.c04_TestCode.Length > 3)
                {
                    errorlist.Add("Invalid Test Code for AU400/640: " + test.c04_TestCode);
                }
                else
                {
                    pb.WriteString(test.c04_TestCode);
                }
            }
            pb.Write((byte)0x03);
            //checksum
            try
            {
                // Same checksum range as the SE frame: from the command through ETX.
                pb.Write(auCommands.auCheckSum(pb.RawUnsafeBuffer, 1, pb.Length - 1));
            }
            catch
            {
                return null;
            }
            return pb;
        }


    }

    /// <summary>
    /// Turns an analyzer result frame into an xwmResults message that holds serialized ASTM
    /// records.
    /// </summary>
    public class auResults
    {
        /// <summary>
        /// Kept from the latest call; processResults and processQCResults read the field widths
        /// from au.
        /// </summary>
        xParamDictionary parms;
        QuaritoAU400 au;
        public xwmResults auMakeResult(PacketBuffer pb_, QuaritoAU400 au_, int testDigits, xParamDictionary params_)
        {
            var storage = new xAstmStorage();
            parms = params_;
            au = au_;
            try
            {
                // create header
                var header = new xAstmHeader(storage);
                // au_model 400e selects a different sender ID; any other value, including the
                // default 480, reports AU 400/480.
                if (params_.ParamString("au_model", "480") == "400e")
                {
                    header.f05_SenderId.Add("AU 400e");
                }
                else
                {
                    header.f05_SenderId.Add("AU 400/480");
                }
                
                header.f12_ProcessingID = "P";
                header.f14_Timestamp = DateTime.Now;
                storage.Header = header;

                // create patient
                var patient = new xAstmPatient(storage);
                // A single patient record holds every result in the frame, and each test becomes
                // its own order.
                patient.f02_SequenceNr = 1;
                header.Patients.Add(patient);

                string rt = pb_.GetRangeCopyAsString(1, 2);
                switch (rt)
                {
                    case "DQ":
                        //get sampleID
                        string controlLabID = pb_.GetRangeCopyAsString(14, au.sampleIdLength).Trim();
                        this.processQCResults(pb_, 45, storage, controlLabID);
                        break;
                    case "D ":
                        //get sampleID
                        string s = pb_.GetRangeCopyAsString(14, au.sampleIdLength).Trim();
                        // Results start after the sample ID and fixed fields of 4, 1, 1, 3, 2 and
                        // 120 characters. With the default 26-character ID this is 14 + 26 + 131 =
                        // 171.
                        int offset = 14 + au.sampleIdLength + 4 + 1 + 1 + 3 + 2 + 120;
                        this.processResults(pb_, offset, storage, s);
                        break;
                    case "DH":
                        //get sampleID
                        string sampleID = pb_.GetRangeCopyAsString(14, au.sampleIdLength).Trim();
                        int _offSet = 14 + au.sampleIdLength + 4 + 1 + 1 + 3 + 2 + 120;
                        this.processResults(pb_, _offSet, storage, sampleID);
                        break;
                    case "d ":
                        //get sampleID
                        string smple = pb_.GetRangeCopyAsString(14, au.sampleIdLength).Trim();
                        int _start = 14 + au.sampleIdLength + 4 + 1 + 1 + 3 + 2 + 120;
                        this.processResults(pb_, _start, storage, smple);
                        break;
                    case "dH":
                        //get sampleID
                        string id = pb_.GetRangeCopyAsString(14, au.sampleIdLength).Trim();
                        int _startResults = 14 + au.sampleIdLength + 4 + 1 + 1 + 3 + 2 + 120;
                        this.processResults(pb_, _startResults, storage, id);
                        break;
                    default:
                        // Unknown record types return null without building a message.
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Parse errors are logged through the translator and yield null.
                au_.Log.Error("Exception from QuaritoAU400_Messages ( {0}\n{1}\n", ex.Message, ex.StackTrace);
                return null;
            }
            // Pack the ASTM storage into the serialized result message object and return it
            PacketBuffer pb = new PacketBuffer();
            xwmResults rs = new xwmResults();
            // Each result message gets a new Guid, is sent on behalf of the engine and is
            // addressed to all modules, with the analyzer module as the source device.
            rs.MessageUid = Guid.NewGuid();
            rs.SendingEntityUidType = kvKey.Module;
            rs.SendingEntityUid = ConfigDb.Instance.EngineUid;
            rs.RecipientEntityUidType = kvKey.AllModules;
            rs.RecipientEntityUid = Guid.Empty;
            rs.SourceDeviceUid = au_.ModuleUid;
            rs.BlobType = kvKey.ASTM_Storage;
            // The first pb.Length bytes of the serialized storage become the blob.
            rs.BinaryBlob = storage.Serialize(pb).GetRangeCopy(0, pb.Length);
            return rs;
        }
        /// <summary>
        /// Builds QC results. The control's patient type comes from the last character of its ID,
        /// and every order gets a generated specimen ID.
        /// </summary>
        private void processQCResults(PacketBuffer pb_, int startResults, xAstmStorage storage, string controlID)
        {
            int seq = 1;
            int res_seq = 1;
            //use the existing patient
            var patient = storage.Header.Patients[0];
            patient.f36x_PatientType = "11";            // default to Normal control
            if (controlID != string.Empty)
            {
                // A last character of L, N or H maps to type 10, 11 or 12; any other character, or
                // an empty ID, leaves the type at 11.
                switch (controlID.Last())
                {
                    case 'L':
                        patient.f36x_PatientType = "10";    // Low Control
                        break;

                    case 'N':
                        patient.f36x_PatientType = "11";    // Normal Control
                        break;

                    case 'H':
                        patient.f36x_PatientType = "12";    // High Control
                        break;

                    default:
                        patient.f36x_PatientType = "11";    // Normal Control
                        break;
                }
            }
            patient.f04_LabId = controlID;
            // pad controlID to 9 chars
            if (controlID.Length < 9)
                controlID = controlID.PadRight(9, ' ');
           
            // create the one sample ID used for all orders based on truncated and padded sampleID
            string sampleID = DateTime.Now.ToString("MMddHHmmss") + controlID.Substring(0,9).Trim();

            // start of results section
            for (int offset = startResults; offset < pb_.Length - 2; offset += au.resultLength + au.testLength + au.reagentBottle + 2)
            {
                // get test code, result and flags
                var order = new xAstmOrder(storage);
                // Each record is a test code, the reagent bottle field, a result and a 2-character
                // flag, and the stride is their sum. With the defaults that is 3 + 0 + 9 + 2 = 14,
                // so records start at 45, 59, 73 and so on, and the loop stops before the last two
                // bytes (ETX and checksum).
                string testcode = pb_.GetRangeCopyAsString(offset, au.testLength);
                string result = pb_.GetRangeCopyAsString(offset + au.testLength + au.reagentBottle, au.resultLength);
                string flags = pb_.GetRangeCopyAsString(offset + au.testLength + au.reagentBottle + au.resultLength, 2);

                // handle specifics of order
                order.f02_SequenceNr = seq++;
                order.f03_SpecimenIds.Add(sampleID);
                order.f05_TestIds.Add(new xAstmTestInfo(storage)
                {
                    c04_TestCode = testcode
                });
                order.f23_ResultsReportTimestamp = DateTime.Now;
                order.f26_RecordType = "O";
                // add sample type
                string specimenType = string.Empty;
                // Byte 9 of the frame gives the sample type: a blank maps to SRM and U to URN,
                // while anything else leaves it empty.
                switch (pb_.GetRangeCopyAsString(9, 1))
                {
                    case " ":
                        specimenType = "SRM";
                        break;
                    case "U":
                        specimenType = "URN";
                        break;
                }
                order.f16_SpecimenDescriptor.c01_SpecimenType = specimenType;

                // add the result
                var xar = new xAstmResult(storage);
                // Each result is the only one in its order, so its sequence number stays 1.
                xar.f02_SequenceNr = res_seq;
                xar.f03_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = testcode });
                double castResult = 0;
                // Numeric results are normalized by parsing with the current culture; for example
                // "    12.50" becomes "12.5". Non-numeric text is kept as received.
                if (double.TryParse(result, out castResult))
                {
                    result = castResult.ToString();
                }
                xar.f04_ResulValues.Add(result);
                // Only "H " and "L " set an abnormal flag; other flag values add none.
                switch (flags)
                {
                    case "H ":
                        xar.f07_ResultAbnormal.Add("H");
                        break;
                    case "L ":
                        xar.f07_ResultAbnormal.Add("L");
                        break;
                    case "  ":
                        break;
                }
                xar.f13_CompletedTimestamp = DateTime.Now;
                // Every result is marked final.
                xar.f09_ResultStatus = "F";
                order.Results.Add(xar);
                patient.Orders.Add(order);
            }
        }
        /// <summary>
        /// Parses records the same way as processQCResults, but every order uses the sample ID from
        /// the frame and the patient type is left unset.
        /// </summary>
        private void processResults(PacketBuffer pb_, int startResults, xAstmStorage storage, string sampleID)
        {
            int seq = 1;
            int res_seq = 1;
            //use the existing patient
            var patient = storage.Header.Patients[0];

            // start of results section
            for (int offset = startResults; offset < pb_.Length - 2; offset += au.resultLength + au.testLength + au.reagentBottle + 2)
            {
                // get test code, result and flags
                var order = new xAstmOrder(storage);
                // Worked example with the defaults and a 26-character ID: the first record is at
                // 171, with the test code at 171–173, the result at 174–182 and the flags at
                // 183–184; the next record starts at 185.
                string testcode = pb_.GetRangeCopyAsString(offset, au.testLength);
                string result = pb_.GetRangeCopyAsString(offset + au.testLength + au.reagentBottle, au.resultLength);
                string flags = pb_.GetRangeCopyAsString(offset + au.testLength + au.reagentBottle + au.resultLength, 2);

                // handle specifics of order
                order.f02_SequenceNr = seq++;
                order.f03_SpecimenIds.Add(sampleID);
                order.f05_TestIds.Add(new xAstmTestInfo(storage)
                {
                    c04_TestCode = testcode
                });
                order.f23_ResultsReportTimestamp = DateTime.Now;
                order.f26_RecordType = "O";
                // add sample type
                string specimenType = string.Empty;
                switch (pb_.GetRangeCopyAsString(9, 1))
                {
                    case " ":
                        specimenType = "SRM";
                        break;
                    case "U":
                        specimenType = "URN";
                        break;
                }
                order.f16_SpecimenDescriptor.c01_SpecimenType = specimenType;
                // add the result
                var xar = new xAstmResult(storage);
                xar.f02_SequenceNr = res_seq;
                xar.f03_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = testcode });
                double castResult = 0;
                if (double.TryParse(result, out castResult))
                {
                    result = castResult.ToString();
                }
                xar.f04_ResulValues.Add(result);
                switch (flags)
                {
                    case "H ":
                        xar.f07_ResultAbnormal.Add("H");
                        break;
                    case "L ":
                        xar.f07_ResultAbnormal.Add("L");
                        break;
                    case "  ":
                        break;
                }
                xar.f13_CompletedTimestamp = DateTime.Now;
                xar.f09_ResultStatus = "F";
                order.Results.Add(xar);
                // Orders are appended in frame order and numbered from 1 by seq.
                patient.Orders.Add(order);
            }
        }
    }
}
