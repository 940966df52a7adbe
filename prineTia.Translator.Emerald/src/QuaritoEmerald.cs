/*
 * Turns a line-based, semicolon-separated text protocol from an analyzer into ASTM result data and
 * routes it to a data server. Incoming bytes go into Buffer. GetFrame splits them at carriage
 * returns and passes each line to processCommand. processCommand sends acknowledgements back
 * through the connector, gathers records in the shared result list and moves parseState. When an
 * END_RESULT line completes a message, Generate_xAstm builds header, patient, order and result
 * records from the gathered records and serializes them. The bytes are wrapped in xwmResults and
 * posted to the parent. Acknowledgements go to the resource uid recorded on xmResourceOpen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;
using prineTia.Translator.Emerald;

namespace prineTia.Translator.Emerald
{
    public class QuaritoEmerald : xTranslatorBase
    {
        /// <summary>
        /// Set to Results by RESULT_READY or RESULT and to Calibration by CALIBRATION. It returns
        /// to None after END_RESULT or END_CALI. While it is not None, lines with an unrecognised
        /// command are kept as records.
        /// </summary>
        public xParseState parseState;
        /// <summary>
        /// Empty until xmResourceOpen arrives and cleared again on xmResourceClosed; every
        /// acknowledgement written by processCommand is addressed to it.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;
        /// <summary>
        /// Names of the result records to report, in output order. Generate_xAstm looks each up by
        /// first item and numbers only those found, so if RBC is absent, HGB gets sequence number
        /// 2.
        /// </summary>
        string[] sResultArray = {
            "WBC",
            "RBC",
            "HGB",
            "HCT",
            "MCV",
            "MCH",
            "MCHC",
            "RDW",
            "PLT",
            "MPV",
            "PCT",
            "PDW",
            "LYM%",
            "MID%",
            "GRA%",
            "LYM",
            "MID",
            "GRA"
        };
        
        /// <summary>
        /// Holds received bytes across calls; complete lines are removed from the front, and a
        /// partial last line waits for the next receive.
        /// </summary>
        public PacketBuffer Buffer = new PacketBuffer();
        /// <summary>
        /// Records of the message being parsed. It is cleared on an EMERALD header, RESULT_READY
        /// and END_CALI. GetFrame hands out this same list instance, not a copy.
        /// </summary>
        List<xEmeraldResult> result = new List<xEmeraldResult>();

        public QuaritoEmerald(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_) { }
        protected override void InitializeTranslator()
        {
        }
        protected override void DestroyTranslator()
        {
        }
        #region Process Input messages. (MsgHandler)
        /// <summary>
        /// The dynamic cast makes the runtime pick the HandleMessage overload matching the
        /// message's actual type; a type with no overload fails with a runtime binder exception.
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_) {
            HandleMessage((dynamic)xm_);
        }
        void HandleMessage(xmDeviceInfoReq xm_) {
            xmDeviceInfoAvailable xmOutgoing = new xmDeviceInfoAvailable(ModuleUid);
            xmOutgoing.DevInfo = new DeviceInfo() { DeviceUid = this.ModuleUid, DeviceType = kvDeviceType.ANALYZER, DeviceName = ModuleName, DeviceDesc = m_module.description };
            PostToParent(xmOutgoing);
        }

        /// <summary>
        /// Only requests the resource; the connection is confirmed later by xmResourceOpen, which
        /// supplies the uid used for replies.
        /// </summary>
        void HandleMessage(xmRun xm_) {
            this.m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        void HandleMessage(xmResourceOpen xm_) {
            this.m_log.Debug2("HandleMessage(xmConnected)");
            this.m_ResourceUid = xm_.ResourceUid;
        }

        void HandleMessage(xmResourceClosed xm_) {
            this.m_log.Debug4("Disconnected");
            this.m_ResourceUid = Guid.Empty;
        }
        /// <summary>
        /// Appends the new bytes, then parses every complete line; nothing is sent upstream until a
        /// line completes a message. The lock keeps Buffer steady while GetFrame reads it.
        /// </summary>
        void HandleMessage(xmDataAvailable xm_) {
            lock (Buffer.SyncRoot)
            {
                List<xEmeraldResult> frame;
                m_log.Debug2("HandleMessage(xmDataAvailable)");
                m_log.BinaryDump("Received bytes:", xm_.Data.RawUnsafeBuffer, xm_.Data.Length);
                Buffer.Write(xm_.Data.RawUnsafeBuffer, xm_.Data.Length);
                eAstm1381ParseResult state = GetFrame(out frame);

                // GetFrame reports Frame only when an END_RESULT line was consumed; otherwise the
                // records gathered so far stay in result for later receives.
                if (!state.Has(eAstm1381ParseResult.Frame))
                {
                    return;
                }
                //now we can generate a xAstm file and send to engine for further processing. 
                PacketBuffer xq_ = Generate_xAstm(frame);
                
                // Null means the run date or time did not parse, or building the records threw;
                // the gathered records are then not posted.
                if (null == xq_)
                    return;
                byte[] byteArray = xq_.GetRangeCopy(0, xq_.Length);
                string stringData = xq_.GetRangeCopyAsString(0, xq_.Length);
                xwmResults results_ = new xwmResults()
                {
                    SendingEntityUidType   = kvKey.Device,
                    SendingEntityUid       = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.ResourceUid,
                    RecipientEntityUid     = Guid.Empty,
                    SourceDeviceUid        = this.ModuleUid,
                    BlobType  = kvKey.Astm1381_Frame,
                    BinaryBlob  = xq_.GetRangeCopy(0, xq_.Length),
                };
                // The routed message carries the serialized ASTM bytes as an Astm1381_Frame blob
                // addressed to the data server uid from ConfigDb.
                PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, results_));
                parseState = xParseState.None;
            }
        }

        void HandleMessage(xmError xm_){
            m_log.Error(xm_.Message);}
        #endregion

        /// <summary>
        /// Finds the first record whose first item equals item and returns all of its items, with
        /// the name at index 0; for "WBC;5.2;x;H" that gives data[1] "5.2" and data[3] "H". Returns
        /// null when no record matches.
        /// </summary>
        private string[] getFields(List<xEmeraldResult> _frame, string item)
        {
            xEmeraldResult results = _frame.Find(er => er.field == item);
            if (results == null)
                return null;
            return results.data;
        }
        /// <summary>
        /// Looks up by position in arrival order, not by name, and returns the record's second
        /// item. It throws if there are too few records or items, which Generate_xAstm catches.
        /// </summary>
        private string getFieldValue(List<xEmeraldResult> _frame, int rec)
        {
            return _frame[rec].data[1].ToString();
        }
        /// <summary>
        /// Indexing the field string returns only its first character.
        /// </summary>
        private string getFieldName(List<xEmeraldResult> _frame, int rec)
        {
            return _frame[rec].field[0].ToString();
        }
        private string[] getFields(List<xEmeraldResult> _frame, int rec)
        {
            return _frame[rec].data;
        }
        /// <summary>
        /// Used as list positions in the normal layout: Date 1, Time 2, Mode 3, Sid 6, Pid 7.
        /// </summary>
        private enum eEmeraldRecords { None, Date, Time, Mode, Unit, Seq, Sid, Pid, ID, Type, Test, Operator, Results }
        /// <summary>
        /// Positions in the non-normal layout: Date and Time match the normal layout at 1 and 2,
        /// Lot is 6 and Level is 7.
        /// </summary>
        private enum eEmeraldQCRecords { None, Date, Time, Mode, Unit, Seq, Lot, Level, LotDate, ExpiryDate, User, Test, Operator, Results }
        /// <summary>
        ///     Generates an Astm frame from a Emerald message. 
        /// </summary>
        private PacketBuffer Generate_xAstm(List<xEmeraldResult> frame_) {
            // Any exception while reading records, such as a missing position or a record with
            // fewer than four items, is logged and yields null.
            try {
                // Only the exact value NORMAL selects the patient layout; every other mode reads
                // lot and level positions instead.
                String mode = getFieldValue(frame_, (int)eEmeraldRecords.Mode).Trim();
                var aStm = new xAstmStorage();
                var header = aStm.Header;
                header.f12_ProcessingID = "P";
                header.f05_SenderId.Add("Emerald");
                header.f14_Timestamp = DateTime.Now;
                var pat = new xAstmPatient(aStm);
                header.Patients.Add(pat);
                if (mode == xEmeraldMode.Normal)
                {
                    pat.f04_LabId = getFieldValue(frame_, (int)eEmeraldRecords.Pid).Trim();
                }
                else
                {
                    pat.f04_LabId = getFieldValue(frame_, (int)eEmeraldQCRecords.Lot).Trim();
                    // Level L, N and H map to patient types 10, 11 and 12; any other level leaves
                    // the patient type unset.
                    switch (getFieldValue(frame_, (int)eEmeraldQCRecords.Level).Trim())
                    {
                        case "L":
                            pat.f36x_PatientType = "10";
                            break;
                        case "H":
                            pat.f36x_PatientType = "12";
                            break;
                        case "N":
                            pat.f36x_PatientType = "11";
                            break;

                    }
                }
                var order = new xAstmOrder(aStm);
                pat.Orders.Add(order);
	            // Both layouts keep date and time at positions 1 and 2, so the override reads the
	            // same records.
	            String date= getFieldValue(frame_,(int)eEmeraldQCRecords.Date);
	            String time = getFieldValue(frame_,(int)eEmeraldQCRecords.Time);
                if (mode == xEmeraldMode.Normal)
                {
                    date = getFieldValue(frame_, (int)eEmeraldRecords.Date);
                    time = getFieldValue(frame_, (int)eEmeraldRecords.Time);
                }
                
                DateTime runDateTime;
                string format = string.Empty;
                // The date and time items are joined with one space and must match this format
                // exactly, by default MM/dd/yyyy HH:mm:ss under the invariant culture.
                if(m_params.ContainsKey("run_dt_format"))
                {
                    format = m_params["run_dt_format"];
                }
                else
                {
                    format= "MM/dd/yyyy HH:mm:ss";
                }
                // A mismatch aborts the whole message, because the run time feeds the report
                // timestamp and the non-normal specimen id.
                if(!DateTime.TryParseExact(date + " " + time, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out runDateTime))
                {
                    Log.Error("Invalid Run Date Format:  Received -  " + date + " " + time + " Expected format:" + format);
                    return null;
                }
                if(mode == xEmeraldMode.Normal)
                    order.f03_SpecimenIds.Add(getFieldValue(frame_, (int)eEmeraldRecords.Sid).Trim());
                else
                {
                    //Creating Specimen id in certain order
                    string newSpecimenId = runDateTime.ToString("MMddHHmmss") + getFieldValue(frame_, (int)eEmeraldQCRecords.Lot).Trim();

                    order.f03_SpecimenIds.Add(newSpecimenId);
                }
                order.f05_TestIds.Add(new xAstmTestInfo(aStm) { c04_TestCode = "CBC" });
                order.f06_Priorities.Add("R");
	            order.f12_ActionCode ="N";
	            order.f16_SpecimenDescriptor.c01_SpecimenType="BLD";
	            // Round-trips the run time through the fixed format, which drops any fractional
	            // seconds; if the parse failed, the timestamp would stay DateTime.MinValue.
	            String testTimeStamp = runDateTime.ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
	            DateTime dateTime;
                DateTime.TryParse(testTimeStamp, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTime);
	            order.f23_ResultsReportTimestamp= dateTime;
	            order.f26_RecordType = "F";
	            // Sequence numbers count only the records actually found, starting at 1.
	            int seq = 1;
                for (int idx = 0; idx < sResultArray.Length; idx++)
                {
                    var result = new xAstmResult(aStm);

                    // Each record looked up by name supplies its test code at index 0, its value
                    // at 1 and its flag at 3.
                    var resultFields = getFields(frame_, sResultArray[idx]);
                    if (resultFields != null)
                    {
                        order.Results.Add(result);
                        result.f02_SequenceNr = seq++;
                        result.f03_TestIds.Add(new xAstmTestInfo(aStm) { c04_TestCode = resultFields[0] });
                        double _result;
                        // Numeric values are rewritten in invariant form, so "5.20" becomes "5.2";
                        // text that does not parse is kept as sent.
                        if(!double.TryParse(resultFields[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _result))
                        {
                            result.f04_ResulValues.Add(resultFields[1]);
                        }
                        else
                        {
                            result.f04_ResulValues.Add(_result.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                        string astmAbnormalFlag = "N";
                        // Uppercase L and H become LL and HH, lowercase l and h become L and H,
                        // and D becomes ">". An empty or unlisted flag stays N.
                        if (resultFields[3].Length > 0)
                        {
                            switch (resultFields[3])
                            {
                                case "L":
                                    astmAbnormalFlag = "LL";
                                    break;
                                case "l":
                                    astmAbnormalFlag = "L";
                                    break;
                                case "H":
                                    astmAbnormalFlag = "HH";
                                    break;
                                case "h":
                                    astmAbnormalFlag = "H";
                                    break;
                                case "D":
                                    astmAbnormalFlag = ">";
                                    break;
                            }  
                        }
                        result.f07_ResultAbnormal.Add(astmAbnormalFlag);
                        result.f09_ResultStatus = "F";
                        // Results carry the order's report time as their start time.
                        result.f12_StartedTimestamp = order.f23_ResultsReportTimestamp;
                    }
                }
                var pb = new PacketBuffer();
                aStm.Serialize(pb);
                
	            return pb;
            }catch(Exception e){
                m_log.Error(e.Message);
            }
            return null;
        }
        /// <summary>
        /// Consumes complete carriage-return-terminated lines from the front of Buffer, each one
        /// including its terminator. It stops right after the first line that ends a message, so
        /// later lines wait for the next call. It returns Frame only in that case, with frame_ set
        /// to result. In every other case frame_ stays null. The lock can be taken again by a
        /// thread that already holds it in HandleMessage.
        /// </summary>
        public eAstm1381ParseResult GetFrame(out List<xEmeraldResult> frame_)
        {
            frame_ = null;
            eAstm1381ParseResult returnState = eAstm1381ParseResult.Message;
            //starts looking for the header and then outputs a string array containing the data received for each of the records.
            lock (Buffer.SyncRoot)
            {
                for (; ; )
                {
                    // A negative position means no complete line remains.
                    var cr = Buffer.GetPatternPosition((byte)0x0D);
                    if (cr < 0)
                        break;

                    // The length passed includes the carriage return; processCommand copies one
                    // byte less, so the line is parsed without it.
                    returnState = processCommand(Buffer, cr + 1);
                    
                    if (returnState == eAstm1381ParseResult.Frame)
                    {
                        frame_ = result;
                        Buffer.RemoveRange(0, cr + 1);
                        break;
                    }
                    else
                        Buffer.RemoveRange(0, cr + 1);
                }
            }
            return returnState;    
        }

        private enum eEmeraldCommand { None, Header, Connect, ResultReady, Calibation, Result, EndResult, EndCalibration }
        /// <summary>
        /// Parses one line, sends any acknowledgement the line requires and updates result and
        /// parseState. It returns Frame only for END_RESULT.
        /// </summary>
        private eAstm1381ParseResult processCommand(PacketBuffer _pb, int len)
        {
            PacketBuffer rec_pb = new PacketBuffer(_pb.GetRangeCopy(0, (len - 1)), false);
            PacketBuffer resp_pb = new PacketBuffer();
            var command = getCommand(rec_pb);
            switch (command)
            {
                // Lines whose first item is not a known command are stored as records only while a
                // results or calibration sequence is open.
                case eEmeraldCommand.None: //this command is used for special use if command does not end with carriage return.
                    if(parseState != xParseState.None)
                        addRecord(rec_pb.GetRangeCopyAsString(0, rec_pb.Length));
                    break;
                case eEmeraldCommand.Header:
                    result.Clear();
                    break;
                case eEmeraldCommand.Connect:
                    // Echoes the third item, so "CONNECT;a;b" is answered with "ACK_CONNECT;b" and
                    // a carriage return; fewer than three items gives an error log and no reply.
                    string[] items = rec_pb.ToString().Split(';'); 
                    if (items.Length > 2)
                    {
                        resp_pb.WriteString("ACK_CONNECT;" + items[2] + "\r");
                        WriteDataToConnector(m_ResourceUid, Guid.Empty, resp_pb);
                    }
                    else
                    {
                        m_log.Error("Invalid CONNECT message received");
                    }
                    break;
                case  eEmeraldCommand.ResultReady:
                    resp_pb.WriteString("ACK_RESULT_READY\r");
                    WriteDataToConnector(m_ResourceUid, Guid.Empty, resp_pb);
                    // Clears records left from an earlier message so a new result set starts
                    // empty.
                    result.Clear();
                    parseState = xParseState.Results;
                    break;
                case eEmeraldCommand.Calibation:
                    parseState = xParseState.Calibration;
                    break;
                case eEmeraldCommand.EndCalibration:
                    // Echoes the fourth item back. Records are cleared and no frame is returned,
                    // so calibration data is never posted.
                    string[] items_cali = rec_pb.ToString().Split(';'); 
                    if (items_cali.Length > 3)
                    {
                        resp_pb.WriteString("ACK_CALI;" + items_cali[3] + "\r");
                        WriteDataToConnector(m_ResourceUid, Guid.Empty, resp_pb);
                    }
                    else
                    {
                        m_log.Error("Invalid END_CALI message received");
                    }
                    result.Clear();
                    parseState = xParseState.None;
                    break;
                case eEmeraldCommand.Result:
                    addRecord(rec_pb.GetRangeCopyAsString(0, rec_pb.Length));
                    parseState = xParseState.Results;
                    break;
                // The END_RESULT line itself is stored as the last record before the frame is
                // reported.
                case eEmeraldCommand.EndResult:
                    resp_pb.WriteString("ACK_RESULT;OK\r");
                    WriteDataToConnector(m_ResourceUid, Guid.Empty, resp_pb);
                    addRecord(rec_pb.GetRangeCopyAsString(0, rec_pb.Length));
                    parseState = xParseState.None;
                    return eAstm1381ParseResult.Frame;
            }
            return eAstm1381ParseResult.Message;
        }
        /// <summary>
        /// Split always returns at least one item, so field is the text before the first semicolon;
        /// data keeps every item, including that name.
        /// </summary>
        private void addRecord(string rec)
        {
            xEmeraldResult emeraldResult = new xEmeraldResult();
            string[] items = rec.Split(';');
            emeraldResult.field = items[0];
            emeraldResult.data = new string[items.Length];
            items.CopyTo(emeraldResult.data, 0);
            result.Add(emeraldResult);
        }
        /// <summary>
        /// Classifies a line by its first semicolon-separated item with exact, case-sensitive
        /// matching against xEmeraldCommands; anything else is None.
        /// </summary>
        private eEmeraldCommand getCommand(PacketBuffer _pb)
        {
            string[] items = _pb.ToString().Split(';');
            if(items.Length == 0)
                return eEmeraldCommand.None;

            string command = items[0].Replace("\r", "");
            eEmeraldCommand result = eEmeraldCommand.None;
            Log.Debug("EMERALD COMMAND: " + items[0]);
            switch (command)
            {
                case xEmeraldCommands.FrameHeader:
                    result = eEmeraldCommand.Header;
                    break;
                case xEmeraldCommands.Connect:
                    result = eEmeraldCommand.Connect;
                    break;
                case xEmeraldCommands.Results_Ready:
                    result = eEmeraldCommand.ResultReady;
                    break;
                case xEmeraldCommands.Result:
                    result = eEmeraldCommand.Result;
                    break;
                case xEmeraldCommands.EndResult:
                    result = eEmeraldCommand.EndResult;
                    break;
                case xEmeraldCommands.Calibration:
                    result = eEmeraldCommand.Calibation;
                    break;
                case xEmeraldCommands.EndCalibration:
                    result = eEmeraldCommand.EndCalibration;
                    break;
            }
            return result;
        }
        /// <summary>
        /// Only stores the bytes; they are parsed on the next GetFrame call.
        /// </summary>
        public void AppendData(PacketBuffer pb_)
        {
            Buffer.Write(pb_.RawUnsafeBuffer, pb_.Length);
        }
    }
    /// <summary>
    /// One received line: field is its first item and data holds all of its items.
    /// </summary>
    public class xEmeraldResult
    {
        public string field;
        public string[] data;
    }
}
