/*
 * Turns a SelectUrine instrument's plain-text report into an xAstm1381 result bundle and posts it
 * to the data server. Byte chunks from xmDataAvailable are appended to xSelectUrineParseState,
 * which waits for a "Date :" marker and then collects exactly 17 CRLF-terminated lines.
 * QuaritoSelectUrine reads fixed columns from those lines through the rList table and builds a
 * header, one patient, one order and twelve results. It serializes them and wraps the blob in a
 * routed wire message. After each complete frame, converted or not, the parse state goes back to
 * None so the next report starts from a fresh marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Translator.SelectUrine
{
    /// <summary>
    /// Holds the bytes received so far and the lines collected for the report in progress; lines
    /// survive across calls, so a report split over several chunks is assembled piece by piece.
    /// </summary>
    public class xSelectUrineParseState
    {
        /// <summary>
        /// None means the start marker has not been found yet; Receiving means lines are being
        /// collected; the caller resets this to None after consuming a frame.
        /// </summary>
        public xParseState parseState = xParseState.None;
        public PacketBuffer Buffer = new PacketBuffer();
        public List<string> lines = new List<string>();
        /// <summary>
        /// Returns NeedMoreBytes until 17 lines are collected, then HaveFrame with the lines left
        /// in the lines list.
        /// </summary>
        public eAstm1381ParseResult GetFrame()
        {
            switch (this.parseState)
            {
                case xParseState.None:
                    // A negative position means the marker is not in the buffer yet, so nothing is
                    // consumed and the bytes wait for the next chunk.
                    int num = this.Buffer.GetPatternPosition("Date :", PacketEncoding.StringEncoding);
                    if (num < 0)
                        return eAstm1381ParseResult.NeedMoreBytes;
                    if (num > 0)
                        this.Buffer.RemoveRange(0, num);
                    // Clearing here, and not when a frame is handed out, keeps the previous
                    // frame's lines readable until the next marker arrives.
                    this.lines.Clear();
                    this.parseState = xParseState.Receiving;
                    break;
            }
            return add2List();
        }

        /// <summary>
        /// Moves whole lines from the buffer into the list; a trailing partial line stays in the
        /// buffer until its CRLF arrives.
        /// </summary>
        private eAstm1381ParseResult add2List()
        {
            do
            {
                int num = this.Buffer.GetPatternPosition("\r\n", PacketEncoding.StringEncoding);
                if (num < 0)
                {
                    this.parseState = xParseState.Receiving;
                    return eAstm1381ParseResult.NeedMoreBytes;
                }
                // The line is copied without its CRLF, and the next step removes the line plus the
                // two terminator bytes.
                this.lines.Add(this.Buffer.GetRangeCopyAsString(0, num).ToString());
                this.Buffer.RemoveRange(0, num + 2);
            }
            while (this.lines.Count != 17);
            return eAstm1381ParseResult.HaveFrame;
        }

        public void AppendData(PacketBuffer pb_)
        {
            this.Buffer.Write(pb_.RawUnsafeBuffer, pb_.Length);
        }
    }
    public enum xParseState
    {
        None,
        Started,
        Receiving,
    }
    public class QuaritoSelectUrine : xTranslatorBase
    {
        /// <summary>
        /// The Numeric case only matters in Generate_xAstm; no entry in the table uses it.
        /// </summary>
        private enum eSUValueTypes
        {
            None = 0,
            Alpha,
            Numeric,
            Date,
            Time,
            String
        }
        private enum eSUfields
        {
            None = 0,
            Date,
            Time,
            ID,
            Ward,
            Name
        }
        private xSelectUrineParseState m_ps = new xSelectUrineParseState();
        private Guid m_ResourceUid = Guid.Empty;
        private List<SUResults> rList = new List<SUResults>()
        {
            new SUResults() {field = 0,fieldname = 0,fieldnamelen = 0 ,result = 0,type = eSUValueTypes.None },
            new SUResults() {field = 0,fieldname = 0,fieldnamelen = 4 ,result = 7,type = eSUValueTypes.Date },
            new SUResults() {field = 1,fieldname = 0,fieldnamelen = 4 ,result = 7,type = eSUValueTypes.Time },
            new SUResults() {field = 2,fieldname = 0,fieldnamelen = 2 ,result = 5,type = eSUValueTypes.String },
            new SUResults() {field = 3,fieldname = 0,fieldnamelen = 4 ,result = 7,type = eSUValueTypes.String },
            new SUResults() {field = 4,fieldname = 0,fieldnamelen = 4 ,result = 7,type = eSUValueTypes.String },
            new SUResults() {field = 5,fieldname = 1,fieldnamelen = 3 ,result = 10,type = eSUValueTypes.Alpha },
            new SUResults() {field = 6,fieldname = 1,fieldnamelen = 3 ,result = 10,type = eSUValueTypes.Alpha },
            new SUResults() {field = 7,fieldname = 1,fieldnamelen = 3 ,result = 9,type = eSUValueTypes.Alpha },
            new SUResults() {field = 8,fieldname = 1,fieldnamelen = 3 ,result = 10,type = eSUValueTypes.Alpha },
            new SUResults() {field = 9,fieldname = 1,fieldnamelen = 3 ,result = 10,type = eSUValueTypes.Alpha },
            new SUResults() {field = 10,fieldname = 1,fieldnamelen = 3 ,result = 10,type = eSUValueTypes.Alpha },
            new SUResults() {field = 11,fieldname = 1,fieldnamelen = 3 ,result = 8,type = eSUValueTypes.Alpha },
            new SUResults() {field = 12,fieldname = 1,fieldnamelen = 3 ,result = 10,type = eSUValueTypes.Alpha },
            new SUResults() {field = 13,fieldname = 1,fieldnamelen = 3 ,result = 10,type = eSUValueTypes.Alpha },
            new SUResults() {field = 14,fieldname = 1,fieldnamelen = 3 ,result = 10,type = eSUValueTypes.Alpha },
            new SUResults() {field = 15,fieldname = 1,fieldnamelen = 3 ,result = 5,type = eSUValueTypes.Alpha },
            new SUResults() {field = 16,fieldname = 1,fieldnamelen = 3 ,result = 5,type = eSUValueTypes.Alpha },
        };
        private class SUResults
        {
            public int field;
            public int fieldname;
            public int fieldnamelen;
            public int result;
            public eSUValueTypes type;
        };
        public QuaritoSelectUrine(xModule module_, xParamDictionary params_, IPluginActivator activator_ = null)
            : base(module_, params_, activator_)
        {
        }
        protected override void InitializeTranslator()
        {
        }

        protected override void DestroyTranslator()
        {
        }

        /// <summary>
        /// dynamic dispatch picks the HandleMessage overload that matches the message's runtime
        /// type.
        /// </summary>
        public override void ReceiveMessage(xmIMessage xm_)
        {
            dynamic m = xm_;
            HandleMessage(m);
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(this.ModuleUid);
            xm.DevInfo = new DeviceInfo()
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.Translator,
                DeviceName = this.ModuleName,
                DeviceDesc = m_module.description,
            };

            PostToParent(xm);
        }
        /// <summary>
        /// Opening the resource is only requested here; the resource id arrives later in
        /// xmResourceOpen.
        /// </summary>
        private void HandleMessage(xmRun xm_)
        {
            m_Connector.Post(new xmOpenResource(this.ModuleUid));
        }
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug2($"HandleMessage(xmConnected)");
            m_ResourceUid = xm_.ResourceUid;
        }
        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
        }
        private void HandleMessage(xmDataAvailable xm_)
        {
            m_log.Debug2($"HandleMessage(xmDataAvailable)");
            m_log.BinaryDump("Received bytes:", xm_.Data.RawUnsafeBuffer, xm_.Data.Length);
            // Only one frame is handled per incoming chunk; bytes of a following report stay
            // buffered until the next chunk arrives.
            m_ps.AppendData(xm_.Data);
            var rc = m_ps.GetFrame();
            if (rc.Has(eAstm1381ParseResult.HaveFrame))
            {
                var pb = Generate_xAstm(m_ps.lines);
                // A null result means conversion threw and was logged; the frame is dropped and
                // the state reset so the next marker is searched for.
                if (pb == null)
                {
                    m_ps.parseState = xParseState.None;
                    return;
                }
                var data = pb.GetRangeCopy(0, pb.Length);
                var wm = new xwmResults()
                {
                    SendingEntityUidType = kvKey.Device,
                    SendingEntityUid = ConfigDb.Instance.EngineUid,
                    RecipientEntityUidType = kvKey.QuaritoUnit,
                    RecipientEntityUid = Guid.Empty,
                    SourceDeviceUid = this.ModuleUid,
                    BlobType = kvKey.DM_xAstm1381,
                    BinaryBlob = pb.GetRangeCopy(0, pb.Length),
                };
                PostToParent(new xmRoutedWireMessage(this.ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, wm));
                // Resetting to None makes the next GetFrame search for a new marker and clear the
                // old lines.
                m_ps.parseState = xParseState.None;
            }
            
        }

        private void HandleMessage(xmError xm_)
        {
            m_log.Error(xm_.Message);
        }

        private class SUField
        {
            public string name;
            public string flag;
            public string value;
        }

        private string getFieldValue(string[] lines,int field)
        {
            SUField sf = getField(lines, field);
            return sf.value;
        }
        /// <summary>
        /// Cuts name, flag and value out of the line named by rList[field]. A line shorter than the
        /// name or value column makes Substring throw, which Generate_xAstm catches. The flag is
        /// always the line's first character.
        /// </summary>
        private SUField getField(string[] lines,int field)
        {
            SUField sf = new SUField();
            SUResults aField = rList[field];

            sf.name = lines[aField.field].Substring(aField.fieldname,aField.fieldnamelen).Trim();

            sf.flag = lines[aField.field].Substring(0,1);

            sf.value = lines[aField.field].Substring(aField.result).Trim();

            return sf;
        }
        private PacketBuffer Generate_xAstm(List<string> list)
        {
            var lines = list.ToArray();
            try
            {
                xAstmStorage bundle = new xAstmStorage();
                var h = bundle.Header;
                h.f12_ProcessingID = "P";
                h.f05_SenderId.Add("SelectUrine");
                var timestamp = DateTime.Now;
                h.f14_Timestamp = timestamp;

                xAstmPatient patient = new xAstmPatient(bundle);
                h.Patients.Add(patient);
                SUField date = getField(lines,3);
                string[] ids = date.value.Split('-');
                string practiceid = string.Empty;
                if (ids.Length < 2 || ids[1] == string.Empty)
                {
                    practiceid = ids[0].Trim();
                }
                else practiceid = ids[1].Trim();

                // The same id fills the practice id, the lab id and the specimen id.
                patient.f03_PracticeId = practiceid;
                patient.f04_LabId = practiceid;

                var o = new xAstmOrder(bundle);
                patient.Orders.Add(o);

                o.f03_SpecimenIds.Add(practiceid);

                o.f05_TestIds.Add(new xAstmTestInfo(bundle){c04_TestCode ="UA"});
                o.f06_Priorities.Add("R");
                o.f12_ActionCode = "N";                
                o.f16_SpecimenDescriptor.c01_SpecimenType = "URN";

                DateTime.TryParse(getFieldValue(lines, 1)+" "+ getFieldValue(lines, 2), out o.f23_ResultsReportTimestamp);
                o.f26_RecordType = "F";
                int i = 1;
                for (int ix = 6; ix < rList.Count; ix++)
                {
                    SUField aField = getField(lines,ix);
                    var xResult = new xAstmResult(bundle);
                    o.Results.Add(xResult);
                    xResult.f02_SequenceNr = i++;
                    xResult.f03_TestIds.Add(new xAstmTestInfo(bundle) { c04_TestCode = aField.name });
                    // With the current table every entry here is Alpha, so values pass through as
                    // trimmed text.
                    if (rList[ix].type == eSUValueTypes.Numeric)
                    {
                        if (!double.TryParse(aField.value, out var d))
                        {
                            xResult.f04_ResulValues.Add(aField.value);
                        }
                        else
                        {
                            xResult.f04_ResulValues.Add(d.ToString());
                        }
                    }
                    else
                    {
                        xResult.f04_ResulValues.Add(aField.value);
                    }

                    // Any non-space first character marks the result abnormal ("A"); a space marks
                    // it normal ("N").
                    if (aField.flag != " ")
                    {
                        xResult.f07_ResultAbnormal.Add("A");
                    }
                    else
                    {
                        xResult.f07_ResultAbnormal.Add("N");
                    }
                    xResult.f09_ResultStatus = "F";
                    // Each result's start time is the order's report timestamp, so a failed parse
                    // gives MinValue here too.
                    xResult.f12_StartedTimestamp = o.f23_ResultsReportTimestamp;
                }

                var buffer = new PacketBuffer();
                bundle.Serialize(buffer);
                return buffer;

            }
            catch (Exception ex)
            {
                // Any exception, such as a line too short for its columns, is logged and turned
                // into a null return.
                m_log.Error(ex.Message);
            }
            return null;
        }
    }
}
