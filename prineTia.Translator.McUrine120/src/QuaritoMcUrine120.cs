/*
 * Translates text reports from a urine analyser, which arrive as byte chunks from the connector,
 * into serialized xAstm result storage routed to the data server. Incoming messages go by runtime
 * type to HandleMessage overloads. Data chunks collect in an xMcUrine120ParseState, which drops
 * everything up to STX, splits CR LF lines and reports Complete once ETX has arrived. The
 * collected lines are then read at fixed column positions per analyte from m_results to build one
 * patient, one order and one result record per quantitative or qualitative value.
 */
using static prineTia.Framework.StringHelpers;

using System;
using System.Collections.Generic;
using System.Linq;

using prineTia.Framework;

namespace prineTia.Translator.McUrine120
{
    public class QuaritoMcUrine120 : xTranslatorBase
    {
        /// <summary>
        /// Keeps the buffer and lines across xmDataAvailable calls, so a report split over several
        /// chunks is put together before it is parsed.
        /// </summary>
        xMcUrine120ParseState m_ps = new xMcUrine120ParseState();

        Guid m_ResourceUid = Guid.Empty;

        public QuaritoMcUrine120(xModule module_, xParamDictionary params_, IPluginActivator activator_)
        : base(module_, params_, activator_)
        {
        }

        protected override void InitializeTranslator()
        {
        }

        protected override void DestroyTranslator()
        {
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast picks the HandleMessage overload that matches the message's runtime
            // type; a message type with no overload here fails at run time in the binder.
            HandleMessage((dynamic)xm_);
        }

        void HandleMessage(xmDeviceInfoReq xm_)
        {
            // Respond to the lower device
            xmDeviceInfoAvailable xmInfoAvail = new xmDeviceInfoAvailable(ModuleUid);

            // Replies to the parent, describing this module as a QUARITO device under its own uid
            // and name.
            xmInfoAvail.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.QUARITO,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            PostToParent(xmInfoAvail);
        }

        void HandleMessage(xmRun xm_)
        {
            // Starting the module only asks the connector to open the resource for this module.
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug2($"HandleMessage(xmConnected)");

            // The resource id is read through the context base type, hence the cast;
            // xmResourceClosed sets it back to Guid.Empty.
            m_ResourceUid = ((xResourceContextBase)xm_).ResourceUid;
        }

        void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4($"Disconnected");
            m_ResourceUid = Guid.Empty;
        }

        void HandleMessage(xmDataAvailable xm_)
        {
            m_log.Debug2("HandleMessage(xmDataAvailable)");

            m_ps.AppendData(xm_.Data);

            // Complete comes back only once ETX was seen and every CR LF line before it is in
            // m_ps.lines; otherwise the handler waits for more chunks.
            eAstm1381ParseResult itemCount = m_ps.GetFrame();

            if (!itemCount.Has(eAstm1381ParseResult.Complete))
                return;

            PacketBuffer xAstm = Generate_xAstm(m_ps.lines);

            // Null means a missing sample id or date, or an exception while building; the frame is
            // dropped, and the parser has already returned to None.
            if (xAstm == null) return;

            // Sent from the engine to a data server with no specific entity id; the blob is a copy
            // of the serialized bytes.
            xwmResults results = new xwmResults
            {
                SendingEntityUidType = kvKey.eEntityType_Engine,
                SendingEntityUid = ConfigDb.Instance.EngineUid,
                RecipientEntityUidType = kvKey.eEntityType_DataServer,
                RecipientEntityUid = Guid.Empty,
                SourceDeviceUid = ModuleUid,
                BlobType = kvKey.eDataInterchangeFormat_xAstmStorage,
                BinaryBlob = xAstm.GetRangeCopy(0, xAstm.Length)
            };

            // The results are wrapped in a routed message addressed to the configured Quarito data
            // server and handed to the parent.
            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, results));

            m_ps.parseState = xParseState.None;
        }

        void HandleMessage(xmError xm_)
        {
            m_log.Error(xm_.Message);
        }

        /// <summary>
        /// Column layout of each analyte line as {start, length} pairs. For GLU the qualitative
        /// mark is the one character at index 11 and the quantitative value the three characters at
        /// 20 to 22. A length of 0, as for pH and SG, means that field is absent; their value is
        /// five characters from index 12. The enumeration order of this map sets the order of the
        /// result records.
        /// </summary>
        private Dictionary<string, SUResult> m_results = new Dictionary<string, SUResult>
        {
            {  "LEU", new SUResult { qual_value = new int[] {11, 1}, quant_value = new int[] {20, 3}, units = new int[] {24, 6} } },
            {  "NIT", new SUResult { qual_value = new int[] {11, 1}, quant_value = new int[] {20, 3}, units = new int[] {24, 6} } },
            {  "URO", new SUResult { qual_value = new int[] {11, 1}, quant_value = new int[] {20, 3}, units = new int[] {24, 6} } },
            {  "PRO", new SUResult { qual_value = new int[] {11, 1}, quant_value = new int[] {20, 3}, units = new int[] {24, 6} } },
            {   "pH", new SUResult { qual_value = new int[] {0, 0}, quant_value = new int[] {12, 5}, units = new int[] {0, 0} } },
            {  "BLO", new SUResult { qual_value = new int[] {11, 1}, quant_value = new int[] {20, 3}, units = new int[] {24, 6} } },
            {   "SG", new SUResult { qual_value = new int[] {0, 0}, quant_value = new int[] {12, 5}, units = new int[] {0, 0} } },
            {  "KET", new SUResult { qual_value = new int[] {11, 1}, quant_value = new int[] {20, 3}, units = new int[] {24, 6} } },
            {  "BIL", new SUResult { qual_value = new int[] {11, 1}, quant_value = new int[] {20, 3}, units = new int[] {24, 6} } },
            {  "GLU", new SUResult { qual_value = new int[] {11, 1}, quant_value = new int[] {20, 3}, units = new int[] {24, 6} } },
        };

        /// <summary>
        /// Values cut from one analyte line; an empty string means the value is not present.
        /// </summary>
        private class SUField
        {
            public string name = string.Empty;
            public string flag = string.Empty;
            public string qual_value = string.Empty;
            public string quant_value = string.Empty;
        }
        private class SUResult
        {
            public int[] qual_value;
            public int[] quant_value;
            public int[] units;
        }

        /// <summary>
        /// Finds the first line containing the analyte code anywhere and cuts its fields at the
        /// columns from m_results. An unknown code or no matching line gives an SUField whose
        /// strings are all empty. The first character is the flag, so a blank there trims to empty.
        /// A line shorter than a column range makes Substring throw, which the catch in
        /// Generate_xAstm turns into a null result.
        /// </summary>
        private SUField getField(List<string> lines, string name)
        {
            SUField uf = new SUField();

            SUResult sr = new SUResult();
            if (m_results.TryGetValue(name, out sr))
            {
                string saw = lines.Find(ln => ln.Contains(name));

                if (!string.IsNullOrEmpty(saw))
                {
                    uf.name = name;
                    uf.flag = saw.Substring(0, 1).Trim();

                    if (sr.qual_value[1] > 0)
                        uf.qual_value = saw.Substring(sr.qual_value[0], sr.qual_value[1]).Trim();

                    if (sr.quant_value[1] > 0)
                        uf.quant_value = saw.Substring(sr.quant_value[0], sr.quant_value[1]).Trim();

                }
            }
            return uf;
        }

        /// <summary>
        /// Returns the trimmed text after "ID:" on the first line starting with it, or empty if no
        /// line does.
        /// </summary>
        public string getID(string[] lines)
        {
            string id = string.Empty;

            foreach (var s in lines)
            {
                if (s.StartsWith("ID:"))
                {
                    id = s.Substring(3).Trim();
                    break;
                }
            }

            return id;
        }

        public string getItem(List<string> lines, string itemName)
        {
            string item = string.Empty;
            // Matches anywhere in a line but cuts by the name's length from the start of the
            // trimmed line, so the name is expected to open the line; for example "No. 0042" gives
            // "0042".
            string saw = lines.Find(ln => ln.Contains(itemName));
            if (string.IsNullOrEmpty(saw))
                return string.Empty;

            saw = saw.Trim();
            if (!string.IsNullOrEmpty(saw))
                item = saw.Substring(itemName.Length).Trim();

            return item;
        }

        /// <summary>
        /// Returns the date from the first "DATE:" line that parses; a line that fails to parse is
        /// skipped and the search goes on. DateTime.MinValue means none parsed.
        /// </summary>
        public DateTime getDateTime(string[] lines)
        {
            string tmpdate = string.Empty;
            DateTime dateTime = DateTime.MinValue;
            
            foreach(var s in lines)
            {
                if (s.StartsWith("DATE:"))
                {
                    tmpdate = s.Substring(5).Trim();
                    if (DateTime.TryParse(tmpdate, out dateTime))
                        break;
                }
            }

            return dateTime;
        }

        /// <summary>
        /// Builds one xAstm storage from a frame's lines: header, a single patient and order keyed
        /// by the sample id, then the result records. Returns null after logging when the id or
        /// date line is missing or anything throws.
        /// </summary>
        private PacketBuffer Generate_xAstm(List<string> list)
        {
            try
            {
                xAstmStorage xast = new xAstmStorage();

                xAstmHeader Header = xast.Header;

                Header.f12_ProcessingID = "P";
                Header.f05_SenderId.Add("McUrine120");
                Header.f14_Timestamp = DateTime.Now;

                xAstmPatient patient = new xAstmPatient(xast);
                Header.Patients.Add(patient);

                string sampleid = string.Empty;

                // use_sequenceno, true by default, chooses whether the sequence number or the ID
                // line identifies the sample; either way it becomes practice id, lab id and
                // specimen id.
                if(m_params.ParamBool("use_sequenceno", "true"))
                {
                    sampleid = getItem(list, "No.");
                    if (sampleid == string.Empty)
                    {
                        m_log.Error("Received transmission without Sequence Number");
                        return null;
                    }
                }
                else
                {
                    sampleid = getItem(list, "ID:");
                    if (sampleid == string.Empty)
                    {
                        m_log.Error("Received transmission without Sample ID Number");
                        return null;
                    }
                }

                patient.f03_PracticeId = sampleid;
                patient.f04_LabId = sampleid;

                xAstmOrder order = new xAstmOrder(xast);
                patient.Orders.Add(order);

                order.f03_SpecimenIds.Add(sampleid);
                order.f05_TestIds.Add(new xAstmTestInfo(xast) { c04_TestCode = "UA" });
                order.f06_Priorities.Add("R");
                order.f12_ActionCode = "N";
                order.f16_SpecimenDescriptor.c01_SpecimenType = "URN";

                string datetime = getItem(list, "Date:");
                if (datetime == string.Empty)
                {
                    m_log.Error("Received transmission without DateTime");
                    return null;
                }
                // If the date text does not parse, TryParse leaves DateTime.MinValue in the report
                // timestamp, and that value is copied into every result.
                DateTime.TryParse(datetime, out order.f23_ResultsReportTimestamp);
                order.f26_RecordType = "F";


                // Numbering runs across all analytes: if GLU has both values, it gets n for the
                // quantitative record and n+1 for "QGLU"; pH and SG never get more than one
                // record.
                int seqnum = 1;

                foreach (var s in m_results)
                {
                    SUField f = getField(list, s.Key);
                    if(f != null)
                    {
                        if(f.quant_value != string.Empty)
                        {
                            xAstmResult result = new xAstmResult(xast);
                            order.Results.Add(result);

                            result.f02_SequenceNr = seqnum++;
                            result.f03_TestIds.Add(new xAstmTestInfo(xast) { c04_TestCode = f.name });
                            result.f04_ResulValues.Add(f.quant_value);
                            // Any non-blank first character on the analyte line marks the value
                            // abnormal.
                            if (f.flag == string.Empty)
                                result.f07_ResultAbnormal.Add("N");
                            else
                                result.f07_ResultAbnormal.Add("A");

                            result.f09_ResultStatus = "F";
                            result.f12_StartedTimestamp = order.f23_ResultsReportTimestamp;
                        }

                        if (f.qual_value != string.Empty)
                        {
                            xAstmResult result = new xAstmResult(xast);
                            order.Results.Add(result);

                            result.f02_SequenceNr = seqnum++;
                            // Qualitative records use the analyte code with a Q prefix so they
                            // stay apart from the numeric ones.
                            result.f03_TestIds.Add(new xAstmTestInfo(xast) { c04_TestCode = $"Q{f.name}" });
                            result.f04_ResulValues.Add(f.qual_value);
                            if (f.flag == string.Empty)
                                result.f07_ResultAbnormal.Add("N");
                            else
                                result.f07_ResultAbnormal.Add("A");

                            result.f09_ResultStatus = "F";
                            result.f12_StartedTimestamp = order.f23_ResultsReportTimestamp;
                        }
                    }
                }

                PacketBuffer pb = new PacketBuffer();
                xast.Serialize(pb);

                return pb;

            }            
            catch (Exception ex) { m_log.Error(ex.Message); }

            return null;
        }
    }

    public enum xParseState
    {
        None,
        Started,
        Receiving
    }

    /// <summary>
    /// Carries unparsed bytes and the lines of the current frame between calls; lines are cleared
    /// only when a new STX is found.
    /// </summary>
    public class xMcUrine120ParseState
    {
        public xParseState parseState = xParseState.None;
        public PacketBuffer Buffer = new PacketBuffer();
        public List<string> lines = new List<string>();

        /// <summary>
        /// Returns Complete once a whole frame has been received and split into lines.
        /// </summary>
        /// <returns></returns>
        public eAstm1381ParseResult GetFrame()
        {
            if (parseState == xParseState.None)
            {
                // Bytes before STX are discarded, including any leftovers of the previous frame
                // such as its ETX.
                int i = Buffer.GetPatternPosition(StxChar);

                if (i < 0)
                    return eAstm1381ParseResult.Incomplete;

                Buffer.RemoveRange(0, (i + 1));             // get rid of everything in Pb up until start indicator STX

                parseState = xParseState.Receiving;         // communication has officially started...we are receiving dhta
                lines.Clear();

                return add2List();
            }

            return add2List();
        }

        private eAstm1381ParseResult add2List()
        {
            // ETX is located once, before any lines are removed; only whether it exists is used
            // afterwards.
            int endLocation = Buffer.GetPatternPosition(EtxChar);

            eAstm1381ParseResult iReturn = eAstm1381ParseResult.Incomplete;

            while (true)
            {
                int i = Buffer.GetPatternPosition("\r\n", PacketEncoding.StringEncoding);

                // With no CR LF left, an ETX seen earlier completes the frame, and the bytes after
                // the last CR LF, ETX included, stay in Buffer. Without ETX, the partial line
                // waits for the next chunk.
                if(i < 0)
                {
                    if (endLocation < 0)
                        break;

                    iReturn = eAstm1381ParseResult.Complete;
                    parseState = xParseState.None;
                    break;
                }

                lines.Add(Buffer.GetRangeCopyAsString(0, i).ToString());

                Buffer.RemoveRange(0, (i + 2));             // remove the line and its CR LF
            }

            return iReturn;
        }

        public void AppendData(PacketBuffer pb_)
        {
            Buffer.Write(pb_.RawUnsafeBuffer, pb_.Length);
        }
    }
}
