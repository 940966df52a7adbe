/*
 * Converts the text report an Abacus hematology analyzer sends over a transport link into ASTM
 * records and forwards them as a routed results message. Incoming bytes are appended to Buffer,
 * GetFrame cuts one checksummed frame out of it, ParseNative splits that frame's report text into
 * header fields and a table of parameter rows, and Generate_xAstm builds a patient, one order and
 * one result per parameter row from those fields and serializes them. The parsed report is kept in
 * abacusFields, which each ParseNative call replaces and which getFieldValue reads, so parsing
 * must run before any field lookup. Framework messages reach the typed HandleMessage overloads
 * through ReceiveMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using prineTia.Framework;

namespace prineTia.Translator.Abacus
{
    /// <summary>
    /// An Abacus QUARITO translator.
    /// </summary>
    public class QuaritoAbacus : xTranslatorBase
    {
        /// <summary>
        /// Holds raw bytes received so far; AppendData adds to its end and GetFrame removes each
        /// consumed frame from its front, so a partial frame waits here until more data arrives.
        /// </summary>
        public PacketBuffer Buffer = new PacketBuffer();
        /// <summary>
        /// One report line: the text before the first tab as fieldName and, when the line has
        /// exactly one tab, the text after it as value. Only the entry named "Param" gets results.
        /// </summary>
        public class AbacusFields
        {
            public string fieldName = string.Empty;
            public string value;
            public List<AbacusResults> results = new List<AbacusResults>();
        }

        /// <summary>
        /// One parameter row of the report, holding five tab-separated columns in order: name,
        /// flag, value, unit and range.
        /// </summary>
        public class AbacusResults
        {
            public string name;
            public string flag;
            public string value;
            public string unit;
            public string range;
        }

        /// <summary>
        /// Parsed report of the most recent frame, in line order; null until the first ParseNative
        /// call.
        /// </summary>
        public List<AbacusFields> abacusFields;
        private const int Abacus_field_count = 24;
        int m_AuditLimit;

        /// <summary>
        /// Returns false when the frame has no "Serial No.:" marker; otherwise fills abacusFields
        /// and returns true. Header lines are read until a line whose first column is "Param", then
        /// each following line with at least five tab columns becomes a result of that Param entry,
        /// and the first shorter line ends the table.
        /// </summary>
        bool ParseNative(PacketBuffer frame_)
        {
            int results_position = frame_.GetPatternPosition("Serial No.:", PacketEncoding.StringEncoding);
            if (results_position < 0)
            {
                return false;
            }
            int result_count = 0;
            // Everything before the marker is ignored, and the marker line becomes the first
            // field.
            string results = frame_.GetRangeCopyAsString(results_position, frame_.Length - results_position);
            
            abacusFields = new List<AbacusFields>();
            char[] t = new char[] { '\r', '\n' };
            // Splitting on either character and dropping empty entries handles CR, LF and CRLF
            // endings alike and skips blank lines.
            string[] lines = results.Split(t, StringSplitOptions.RemoveEmptyEntries);
            
            AbacusFields currentField = null;
            int lineIndex = -1;  //for loop

            foreach (string line in lines)
            {
                // A new entry is made for every line, so currentField ends up as the "Param" entry
                // when the loop breaks on it.
                currentField = new AbacusFields();
                string[] fields = line.Split('\t');
                lineIndex++;
                if( fields[0] == "Param")
                {
                    currentField.fieldName = fields[0];
                    abacusFields.Add(currentField);
                    // lineIndex already points at the Param line, and this second increment makes
                    // the table loop start at the line after it; for example, with Param at index
                    // 8 the rows are read from index 9.
                    lineIndex++;
                    break;
                }

                currentField.fieldName = fields[0];
                // A line with no tab or with extra tabs gets a single space as its value.
                if (fields.Length == 2)
                {
                    currentField.value = fields[1];
                }
                else
                    currentField.value = " ";
                   
                abacusFields.Add(currentField);
            }

            //Parsing the Parameter Fields
            for (int i = lineIndex; i < lines.Length; i++)
            {
                // Row layout is name, flag, value, unit, range; columns past the fifth are
                // ignored.
                string[] fields = lines[i].Split('\t');

                //to break out of the parameters loop after the last line
                if (fields.Length < 5)
                    break;

                AbacusResults result = new AbacusResults();

                result.name = fields[0];
                result.flag = fields[1];
                result.value = fields[2];
                result.unit = fields[3];
                result.range = fields[4];
               
                // Results go to the entry that ended the header loop.
                currentField.results.Add(result);
                result_count++;
   
            }
            return true;
        }
        /// <summary>
        /// Returns the value of the first entry with exactly this name, including the trailing
        /// colon. If no entry matches, Find returns null and the dereference throws, which
        /// Generate_xAstm's catch turns into a logged error and a null result.
        /// </summary>
        string getFieldValue(string fieldname)
        {
            AbacusFields abacusField = abacusFields.Find(a => a.fieldName == fieldname);

            return abacusField.value;
        }

        /// <summary>
        /// Returns the serialized ASTM records for one frame, or null when the marker is missing or
        /// any step throws. The "Mode:" field picks one of two layouts: a QC run fills only the lab
        /// ID and a patient type, while a regular sample fills the patient's details; both then
        /// build one CBC order with a result per parameter row.
        /// </summary>
        PacketBuffer Generate_xAstm(PacketBuffer frame_)
        {
            try
            {
                // This call also replaces abacusFields, which every getFieldValue below reads.
                if (!ParseNative(frame_))
                {
                    m_log.Error("Error in data");
                    return null;
                }

                var astms = new xAstmStorage();
                DateTime testInstance = DateTime.MinValue;

                xAstmHeader astmHeader = astms.Header;
                xAstmPatient astmPatient = new xAstmPatient(astms);
                astmHeader.Patients.Add(astmPatient);
                string specimenId = string.Empty;
                astmHeader.f12_ProcessingID = "P";
                string mode = getFieldValue("Mode:");
                // Contains means any mode text holding "QC" is handled as a control run.
                if (mode.Contains("QC"))    // QC sample
                {
                    //QC report format goes into Orders,so no need for patient fields
                    if (!DateTime.TryParse(this.getFieldValue("Test date(ymd):") + " " + this.getFieldValue("Test time(hm):"), out testInstance))
                    {
                        testInstance = DateTime.Now;
                    }
                    // Specimen ID is the test time as ten digits (month, day, hour, minute,
                    // second) followed by the trimmed patient ID, so the same control run gives
                    // the same ID each time; an unparsable date and time falls back to the current
                    // time.
                    specimenId = testInstance.ToString("MMddHHmmss") + this.getFieldValue("Patient ID:").Trim();

                    string patientid = getFieldValue("Patient ID:").Trim();
                    astmPatient.f04_LabId = patientid;
                    // The last character of the patient ID picks the control level; any other
                    // character leaves the patient type unset, and an empty ID makes Substring
                    // throw.
                    string fieldValue = patientid.Substring(patientid.Length - 1,1);
                    switch (fieldValue)
                    {
                        case "L": { astmPatient.f36x_PatientType = "10"; } break;
                        case "H": { astmPatient.f36x_PatientType = "12"; } break;
                        case "N": { astmPatient.f36x_PatientType = "11"; } break;
                    }

                    //fill in the order details
                    xAstmOrder astmOrder = new xAstmOrder(astms);
                    astmPatient.Orders.Add(astmOrder);
                    astmOrder.f03_SpecimenIds.Add(specimenId);
                    astmOrder.f05_TestIds.Add(new xAstmTestInfo(astms) { c04_TestCode = "CBC" });
                    astmOrder.f06_Priorities.Add("R");
                    astmOrder.f12_ActionCode = "N";
                    astmOrder.f16_SpecimenDescriptor.c01_SpecimenType = "BLD";
                    astmOrder.f23_ResultsReportTimestamp = testInstance;
                    // fill in the results details
                    int result_sequence_nr = 1;
                    // Parameter rows are attached to the "Param" entry; a report without one
                    // leaves parameters null and the loop throws.
                    var parameters = abacusFields.Find(a => a.fieldName == "Param");
                    foreach (var result_ in parameters.results)
                    {
                        //fill in results
                        xAstmResult astmResult = new xAstmResult(astms);
                        astmOrder.Results.Add(astmResult);
                        astmResult.f02_SequenceNr = result_sequence_nr++;
                        astmResult.f03_TestIds.Add(new xAstmTestInfo(astms) { c04_TestCode = result_.name });
                        double resultValue = 0;
                        string val = result_.value;
                        // Parsing and printing again normalizes the number under the current
                        // culture, so "05.20" becomes "5.2"; text that does not parse is sent as
                        // "----".
                        if (Double.TryParse(val, out resultValue) == true)
                        {
                            astmResult.f04_ResulValues.Add(resultValue.ToString());
                        }
                        else
                        {
                            astmResult.f04_ResulValues.Add("----");
                        }
                        astmResult.f05_Units = result_.unit;
                        
                        string flag = string.Empty;
                        // Only the flag's first character counts: "+" gives H, "-" gives L, "*"
                        // gives ">" and "E" gives "<"; a space or any other character leaves the
                        // flag empty. An empty flag column makes Substring throw.
                        switch (result_.flag.Substring(0, 1))
                        {
                            case "+": { flag = "H"; } break;
                            case "-": { flag = "L"; } break;
                            case "*": { flag = ">"; } break;
                            case "E": { flag = "<"; } break;
                            case " ": break;
                        }
                        astmResult.f07_ResultAbnormal.Add(flag);

                        xAstmRefRange refInfo = new xAstmRefRange(astms);
                        // The range is expected as one delimiter character, low, hyphen, high, one
                        // delimiter character; for example "(3.50-9.50)" gives Lo "3.50" and Hi
                        // "9.50". A range without a hyphen is added with no bounds.
                        string[] ranges = result_.range.Split('-');
                        if (ranges.Length > 1)
                        {
                            refInfo.c01_Lo = ranges[0].Substring(1);
                            refInfo.c01_Hi = ranges[1].Substring(0, (ranges[1].Length) - 1);

                        }

                        astmResult.f06_ReferenceRanges.Add(refInfo);

                        astmResult.f09_ResultStatus = "F";

                        // Start and completion times are both the order's report time, as the
                        // report carries one time per run.
                        astmResult.f12_StartedTimestamp = astmOrder.f23_ResultsReportTimestamp;
                        astmResult.f13_CompletedTimestamp = astmOrder.f23_ResultsReportTimestamp;
                    }
                }
                else    // regular Sample
                {
                        
                    // A regular sample puts the patient ID in the practice ID, whereas a QC run
                    // uses the lab ID.
                    astmPatient.f03_PracticeId = this.getFieldValue("Patient ID:");
                
                    astmPatient.f08_DOB = System.DateTime.MinValue;
                    // TryParse writes its out value even when it fails, so an unreadable birth
                    // date ends up as DateTime.MinValue.
                    System.DateTime.TryParse(getFieldValue("Birth(ymd):"), out astmPatient.f08_DOB);

                    string gender = getFieldValue("Sex:");
                    // Only the exact strings "Male" and "Female" map to M and F; anything else,
                    // including different case, becomes U.
                    switch (gender)
                    {
                        case "Male": { astmPatient.f09_Sex = "M"; } break;
                        case "Female": { astmPatient.f09_Sex = "F"; } break;
                        default: { astmPatient.f09_Sex = "U"; } break;
                    }

                    astmPatient.f36x_PatientType = "00";

                    //fill in the order details
                    xAstmOrder astmOrder = new xAstmOrder(astms);
                    astmPatient.Orders.Add(astmOrder);
                    // Regular samples use the analyzer's sample ID as the specimen ID unchanged.
                    astmOrder.f03_SpecimenIds.Add(getFieldValue("Sample ID:"));
                    astmOrder.f05_TestIds.Add(new xAstmTestInfo(astms) { c04_TestCode = "CBC" });
                    astmOrder.f06_Priorities.Add("R");
                    astmOrder.f12_ActionCode = "N";
                    astmOrder.f16_SpecimenDescriptor.c01_SpecimenType = "BLD";
                    astmOrder.f23_ResultsReportTimestamp = System.DateTime.Now;
                    // The report time stays at the current time unless the test date and time
                    // parse together.
                    if (System.DateTime.TryParse(getFieldValue("Test date(ymd):") + " " + getFieldValue("Test time(hm):"), out testInstance))
                    {
                        astmOrder.f23_ResultsReportTimestamp = testInstance;
                    }
                    astmOrder.f26_RecordType = "F";

                    // fill in the results details
                    int result_sequence_nr = 1;
                    // From here the result rows are built the same way as in the QC branch above.
                    var parameters = abacusFields.Find(a => a.fieldName == "Param");
                    foreach (var result_ in parameters.results)
                    {
                        //fill in results
                        xAstmResult astmResult = new xAstmResult(astms);
                        astmOrder.Results.Add(astmResult);
                        astmResult.f02_SequenceNr = result_sequence_nr++;
                        astmResult.f03_TestIds.Add(new xAstmTestInfo(astms) { c04_TestCode = result_.name });
                        double resultValue = 0;
                        string val = result_.value;
                        if (Double.TryParse(val, out resultValue) == true)
                        {
                            astmResult.f04_ResulValues.Add(resultValue.ToString());
                        }
                        else
                        {
                            astmResult.f04_ResulValues.Add("----");
                        }
                        astmResult.f05_Units = result_.unit;
                        string flag = string.Empty;
                        switch (result_.flag.Substring(0, 1))
                        {
                            case "+": { flag = "H"; } break;
                            case "-": { flag = "L"; } break;
                            case "*": { flag = ">"; } break;
                            case "E": { flag = "<"; } break;
                            case " ": break;
                        }
                        astmResult.f07_ResultAbnormal.Add(flag);

                        xAstmRefRange refInfo = new xAstmRefRange(astms);
                        string[] ranges = result_.range.Split('-');
                        if (ranges.Length > 1)
                        {
                            refInfo.c01_Lo = ranges[0].Substring(1);
                            refInfo.c01_Hi = ranges[1].Substring(0, (ranges[1].Length) - 1);

                        }

                        astmResult.f06_ReferenceRanges.Add(refInfo);

                        astmResult.f09_ResultStatus = "F";

                        astmResult.f12_StartedTimestamp = astmOrder.f23_ResultsReportTimestamp;
                        astmResult.f13_CompletedTimestamp = astmOrder.f23_ResultsReportTimestamp;
                    }   
                }
                // Serialization runs only after both branches have filled the storage, so a throw
                // anywhere leaves nothing half-sent.
                PacketBuffer packetBuffer = new PacketBuffer();
                astms.Serialize(packetBuffer);
                return packetBuffer;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the caller sees a null return.
                m_log.Error(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Identifier of the currently open transport resource, Guid.Empty while none is open.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;

        public QuaritoAbacus(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        /// <summary>
        /// Reads the audit_limit parameter as an integer, using 500 when it is absent.
        /// </summary>
        protected override void InitializeTranslator()
        {
            m_AuditLimit = m_params.ParamInt("audit_limit", "500");
        }

        protected override void DestroyTranslator()
        {
        }

        #region prineTia Message Handlers and Associated Methods

        /// <summary>
        /// Casting to dynamic makes the runtime choose the HandleMessage overload matching the
        /// message's actual type; a message type with no overload raises a RuntimeBinderException.
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            HandleMessage((dynamic)xm_);
        }

        /// <summary>
        /// Answers a device information request with this module's identity as a hematology device.
        /// </summary>
        void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable info = new xmDeviceInfoAvailable(ModuleUid);
            info.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.HEMATOLOGY,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(info);
        }

        /// <summary>
        /// Starting the module asks the connector to open the transport; xmResourceOpen arrives
        /// afterwards.
        /// </summary>
        void HandleMessage(xmRun xm_)
        {
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        /// <summary>
        /// Stores the opened resource's identifier, which xmResourceClosed resets.
        /// </summary>
        void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug2($"HandleMessage({nameof(xmResourceOpen)})");
            m_ResourceUid = xm_.ResourceUid;
        }

        void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
        }

        /// <summary>
        /// Each data message appends its bytes and extracts at most one frame; anything after that
        /// frame stays in Buffer until the next message.
        /// </summary>
        void HandleMessage(xmDataAvailable xm_)
        {
            m_log.Debug2($"HandleMessage({nameof(xmDataAvailable)})");
            AppendData(xm_.Data);
            PacketBuffer frame;
            // GetFrame has already removed the frame from Buffer, so a frame rejected below is
            // dropped rather than retried.
            eAstm1381ParseResult parseResult = GetFrame(out frame);

            // No complete frame yet: keep the buffered bytes and wait for more data.
            if (!parseResult.Has(eAstm1381ParseResult.END_OF_FRAME))
                return;

            if (parseResult.Has(eAstm1381ParseResult.BAD_CHECKSUM))
            {
                m_log.Error("Checksum error in data");
                return;
            }
            
            m_log.Debug4("Received from Abacus:" + Environment.NewLine + frame.GetRangeCopyAsString(0, frame.Length));
            // A null result means parsing failed and the error was already logged, so nothing is
            // sent.
            PacketBuffer fr = Generate_xAstm(frame);
            if (fr == null)
                return;
            
            m_log.Debug4("Converted Frame to ASTM" + Environment.NewLine + fr.GetRangeCopyAsString(0, fr.Length));
            
            byte[] data = fr.GetRangeCopy(0, fr.Length);

            // Wraps the ASTM bytes as an ASTM blob result, tagged with this module as the source
            // device.
            xwmResults o = new xwmResults()
            {
                SendingEntityUidType = kvKey.ANALYZER_DEVICE_UID,
                SendingEntityUid = Framework.ConfigDb.Instance.EngineUid,
                RecipientEntityUidType = kvKey.ENGINE_UID,
                RecipientEntityUid = Guid.Empty,
                SourceDeviceUid = ModuleUid,
                BlobType = kvKey.ASTM_BLOB,
                BinaryBlob = fr.GetRangeCopy(0, fr.Length),
            };
            
            // The results are routed through the parent to the data server named in the
            // configuration.
            PostToParent(new xmRoutedWireMessage(ModuleUid, Framework.ConfigDb.Instance.QuaritoDataServerUid, o));            
        }

        /// <summary>
        /// Transport errors of the three listed kinds are logged with their kind and audited; every
        /// error's message is logged again at the end.
        /// </summary>
        void HandleMessage(xmError xm_)
        {
            xmTransportError xm = xm_ as xmTransportError;
            if (xm != null)
            {
                switch (xm.TransportError)
                {
                    case eTransportError.IO_ERROR:
                        m_log.Error("Connection IoError: See Audit Log");
                        ErrorAudit($"IoError {xm_.Message}");
                        break;
                    case eTransportError.PATH_NOT_FOUND:
                        m_log.Error("Connection Path not found error: See Audit Log");
                        ErrorAudit($"PathNotFound {xm_.Message}");
                        break;
                    case eTransportError.TIMEOUT:
                        ErrorAudit($"Timeout {xm_.Message}");
                        m_log.Error("Connection TimeOut: See Audit Log");
                        break;
                }
            }
            m_log.Error(xm_.Message);
        }

        private void ErrorAudit(string message_)
        {
            m_log.Error("Creating Error Audit");
        }

        /// <summary>
        /// Extracts one frame from Buffer. A frame runs from a 0x01 byte to a 0x03 byte, followed
        /// by a hex checksum and a closing 0x04 byte. NO_FRAME means nothing usable yet, or bad
        /// data that was discarded; NIL means discarded after a 0x11 byte; otherwise END_OF_FRAME
        /// is set, together with BAD_CHECKSUM when the checksum fails.
        /// </summary>
        public eAstm1381ParseResult GetFrame(out PacketBuffer frame_)
        {
            frame_ = null;
            // Nothing is parsed until the closing 0x04 byte has arrived, so partial frames stay
            // buffered.
            int SOH_position = Buffer.GetPatternPosition(0, 0x04);
            if (SOH_position < 0)
                return eAstm1381ParseResult.NO_FRAME;

            // A 0x11 byte after position zero makes the whole buffer be thrown away.
            int NAK_Position = Buffer.GetPatternPosition(0x11);
            if (NAK_Position > 0)
            {
                Buffer.Clear();
                return eAstm1381ParseResult.NIL;
            }

            m_log.Debug("Received Data: " + Buffer.ToString());

            // Missing 0x01 or 0x03 bytes mean the data cannot be framed, so the buffer is cleared
            // instead of growing forever.
            int START_TX = Buffer.GetPatternPosition(0x01);
            if (START_TX < 0)
            {
                m_log.Error("Missing SOH in data");
                Buffer.Clear();
                return eAstm1381ParseResult.NO_FRAME;
            }

            int END_TX = Buffer.GetPatternPosition(0x03);
            if (END_TX < 0)
            {
                m_log.Error("Missing ETX in data");
                Buffer.Clear();
                return eAstm1381ParseResult.NO_FRAME;
            }

            // The high checksum digit sits right after the 0x03 byte and the low digit right
            // before the 0x04 byte.
            int check_sum_high = END_TX + 1;
            int check_sum_low = SOH_position - 1;

            // Two hex digits form one byte; for example "3" and "F" give 3*16+15 = 63.
            byte checksum = (byte)((xAstmUtil.HexCharToInt(Buffer[check_sum_high])*16) + xAstmUtil.HexCharToInt(Buffer[check_sum_low]));
            // The computed checksum covers the 0x01 byte through the byte before 0x03, the same
            // span that is copied into the frame.
            byte calculateCheckSum = xAstmUtil.ChecksumMod256(Buffer.RawUnsafeBuffer, START_TX, END_TX - START_TX);

            eAstm1381ParseResult parseResult = eAstm1381ParseResult.NIL;

            if (calculateCheckSum != checksum)
            {                
                parseResult |= eAstm1381ParseResult.BAD_CHECKSUM;
            }

            frame_ = new PacketBuffer();            
            // The copied frame starts with the 0x01 byte and ends before the 0x03 byte.
            frame_.Write(Buffer.GetRangeCopy(START_TX, END_TX - START_TX), END_TX - START_TX);
            
            // Removes everything up to and including the 0x04 byte, leaving any following bytes
            // for the next call.
            Buffer.RemoveRange(0, SOH_position + 1);
            
            parseResult |= eAstm1381ParseResult.END_OF_FRAME;
            
            return parseResult;
        }

        /// <summary>
        /// Copies the first Length bytes of the incoming packet onto the end of Buffer.
        /// </summary>
        public void AppendData(PacketBuffer pb_)
        {
            Buffer.Write(pb_.RawUnsafeBuffer, pb_.Length);
        }


        #endregion
    }
}
