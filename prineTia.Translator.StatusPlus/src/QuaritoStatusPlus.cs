/*
 * Turns comma-separated records from a device connection into ASTM result messages and routes them
 * onward. Incoming bytes collect in Buffer, and GetFrame cuts off everything before the first
 * carriage return and splits it into the fields held in lines. Generate_xAstm then reads those
 * fields by position to build a header, patient, order and results, using the shared tech and
 * seqNr state that addResult reads. The serialized result goes to every configured destination
 * route, as a tunnel message or a results message, or to the data server when no route exists.
 */
using prineTia.Framework;

using System.Collections.Generic;
using System.Linq;
using System;

namespace prineTia.Translator.StatusPlus
{
    public class QuaritoStatusPlus : xTranslatorBase
    {
      
        /// <summary>
        /// Accumulates received bytes until a carriage return ends a record; GetFrame removes the
        /// part it consumes.
        /// </summary>
        public PacketBuffer Buffer = new PacketBuffer();
        /// <summary>
        /// Fields of the last complete record, split on commas. Generate_xAstm and returnField read
        /// them by index, so an index names a field, not a text line.
        /// </summary>
        public List<string> lines = new List<string>();

        #region Constants

        private const int UrisysLines = 18;

        #endregion

        #region Members

        private Guid               m_ResourceUid = Guid.Empty;
        private List<xModule>      m_Routes;
        string tech = string.Empty;
        /// <summary>
        /// Field positions shared by every record: for example, field 0 is the sequence number and
        /// field 9 the strip type.
        /// </summary>
        private Dictionary<string, int> m_fld = new Dictionary<string, int>
        {  
            {"Seq" , 0},
            {"Date" , 1},
            {"Time" , 2},
            {"SN" , 3},
            {"Patientid" , 4},
            {"PatientName" , 5},
            {"DemoHeader" , 6},
            {"DemoData" , 7},
            {"OperatorID" , 8},
            {"StripType" , 9}            
        };
        /// <summary>
        /// Positions used only for the UA product: colour at 10, clarity at 11, and result triples
        /// starting at 12.
        /// </summary>
        private Dictionary<string, int> m_us = new Dictionary<string, int>
        {  
            {"Color" , 10},
            {"Clarity" , 11},
            { "tests", 12}
        };
        /// <summary>
        /// For the hCG product the result triples start at field 10, with no colour or clarity
        /// fields.
        /// </summary>
        private Dictionary<string, int> m_immunostrip = new Dictionary<string, int>
        {  
            { "tests", 10}
        };
        /// <summary>
        /// Result sequence number, reset to 1 for each generated message and post-incremented by
        /// addResult.
        /// </summary>
        int seqNr = 1;
        #endregion

        #region CTor

        public QuaritoStatusPlus(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        #endregion

        #region Setup / Teardown

        protected override void InitializeTranslator()
        {
            // Routes are read once at start-up, and the data handler uses this list to decide
            // where results go.
            m_Routes = ConfigDb.Instance.GetDestinationRoutesFor(ModuleName);

            m_log.Debug4("Found " + m_Routes.Count.ToString() + " Routes");
            foreach (xModule xm in m_Routes)
            {
                m_log.Debug4(xm.module_name);
            }
        }

        protected override void DestroyTranslator()
        {
        }

        #endregion

        #region Main Loop

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // Dynamic dispatch picks the HandleMessage overload that matches the runtime message
            // type. A new message type needs its own overload, because an unmatched type fails at
            // run time with a binder exception.
            HandleMessage(xm_ as dynamic);
        }

        private void HandleMessage(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
            xm.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Translator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };

            PostToParent(xm);
        }
        private void HandleMessage(xmRun xm_)
        {
            // Asks the connector to open the resource; the reply arrives as xmResourceOpen and
            // supplies m_ResourceUid.
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }
        private void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug2("HandleMessage(xmConnected)");
            m_ResourceUid = xm_.ResourceUid;
        }

        private void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
        }

        private void HandleMessage(xmDataAvailable xm_)
        {
            // New bytes are appended first. GetFrame then cuts at most one record; without a
            // carriage return the method returns and the bytes wait for later data.
            AppendData(xm_.Data);
            var frame = GetFrame();

            if (!frame.Has(eAstm1381ParseResult.Complete))
                    return;

            m_log.Debug4("Received Data:");
            foreach(var l in lines)
            {
                m_log.Debug4(l);
            }
            var pb_xAstm = Generate_xAstm(lines);

            // Generate_xAstm returns null after logging an exception, and then nothing is sent.
            if (pb_xAstm == null)
                return;
   

            var data = pb_xAstm.GetRangeCopy(0, pb_xAstm.Length);

            // Two forms of the same serialized payload are prepared, each with its own copy of the
            // bytes; a route's settings decide which one it receives.
            var res_tunnel = new xwmTunnel
            {
                MessageUid = Guid.NewGuid(),
                SendingEntityUidType = kvKey.Module,
                SendingEntityUid = ModuleUid,
                RecipientEntityUidType = kvKey.Module,
                BlobType = kvKey.QuaritoResults,
                BinaryBlob = pb_xAstm.GetRangeCopy(0, pb_xAstm.Length),
            };

            var res = new xwmResults
            {
                SendingEntityUidType = kvKey.Translator,
                SendingEntityUid = ConfigDb.Instance.EngineUid,
                RecipientEntityUidType = kvKey.QuaritoDataServer,
                RecipientEntityUid = Guid.Empty,
                SourceDeviceUid = ModuleUid,
                BlobType = kvKey.QuaritoResults,
                BinaryBlob = pb_xAstm.GetRangeCopy(0, pb_xAstm.Length)
            };

            // With routes configured, a route whose device_type parameter is "Tunnel" gets the
            // tunnel message and every other route gets the results message. A route with no
            // device_type counts as "None". The same tunnel object is reused, with its recipient
            // set to the current route before posting.
            if (m_Routes.Count > 0)
            {
                foreach (xModule xm in m_Routes)
                {

                    xParamDictionary p = prineTia.Framework.ConfigDb.Instance.ReadParams(xm.module_type, xm.module_subtype, xm.module_name);
                    m_log.Debug4("Checking for device_type tunnel on " + xm.module_name);
                    if (p.ParamString("device_type", "None") == "Tunnel")
                    {
                        res_tunnel.RecipientEntityUid = xm.module_uid;

                        PostToParent(new xmRoutedWireMessage(ModuleUid, xm.module_uid, res_tunnel));
                    }
                    else
                        PostToParent(new xmRoutedWireMessage(ModuleUid, xm.module_uid, res));

                }
            }
            else
            {
                // Without any routes, results go straight to the data server configured in
                // ConfigDb.
                PostToParent(new xmRoutedWireMessage(ModuleUid, prineTia.Framework.ConfigDb.Instance.QuaritoDataServerUid, res));
            }

        }

        private void HandleMessage(xmError xm_)
        {
            m_log.Error(xm_.Message);
        }
        #endregion


        #region Helpers

        /// <summary>
        /// Returns the trimmed field at the given index, or an empty string when the record has
        /// fewer fields, so reads past the end never throw.
        /// </summary>
        private string returnField(int fieldno)
        {
            if (fieldno > lines.Count - 1)
                return string.Empty;
            return lines[fieldno].Trim();
        }


        private void addColor(xAstmStorage storage, xAstmOrder order, int field)
        {
            uResult res = new uResult();
            res.testCode = "Color";
            res.Result = returnField(field);
            res.Flag = string.Empty; ;
            addResult(storage, order, res);
        }
        private void addClarity(xAstmStorage storage, xAstmOrder order, int field)
        {
            uResult res = new uResult();
            res.testCode = "Clarity";
            res.Result = returnField(field);
            res.Flag = string.Empty; ;
            addResult(storage, order, res);
        }
        /// <summary>
        /// Reads one result triple: the test code at field, the value at field + 1 and the flag at
        /// field + 2.
        /// </summary>
        private void addNormalResult(xAstmStorage storage, xAstmOrder order, int field)
        {
            uResult res = new uResult();
            res.testCode = returnField(field);
            res.Result = returnField(field + 1);
            res.Flag = returnField(field + 2);
            addResult(storage, order, res);
        }
        private void addResult(xAstmStorage storage, xAstmOrder order, uResult res_)
        {
            xAstmResult result = new xAstmResult(storage);
            order.Results.Add(result);

            // Each result takes the next sequence number, so results within one message are
            // numbered 1, 2, 3 in the order they are added.
            result.f02_SequenceNr = seqNr++;

            /*
             * Add parameter name
             */
            result.f03_TestIds.Add(new xAstmTestInfo(storage)
            {
                c04_TestCode = res_.testCode
            });


            // Check the parameter options for stripping units
            if (m_params.ParamBool("strip_units", "false"))
            {
                int ParameterValue ;
                int RelationalOpSize = 0;
                // The operator length tells how many leading characters to skip before testing for
                // a digit: 2 for <= or >=, 1 for < or >, otherwise 0.
                if (res_.Result.Contains("<=") || res_.Result.Contains(">="))
                {
                    RelationalOpSize = 2;
                }
                else if (res_.Result.Contains("<") || res_.Result.Contains(">"))
                {
                    RelationalOpSize = 1;
                }
                // A value no longer than its operator, or whose next character is not a digit, is
                // kept whole; otherwise only the text before the first space is kept. For "<5
                // mg/dL" the size is 1, "5" parses, and the space at index 2 leaves "<5".
                // "Negative" is kept as is.
                if (res_.Result.Length <= RelationalOpSize || !int.TryParse(res_.Result.Substring(RelationalOpSize, 1), out ParameterValue))
                    result.f04_ResulValues.Add(res_.Result);
                else
                {
                    int indexPos = res_.Result.IndexOf(' ');
                    if (indexPos < 0)
                        result.f04_ResulValues.Add(res_.Result);
                    else
                        result.f04_ResulValues.Add(res_.Result.Substring(0, indexPos));
                }

            }
            else
                result.f04_ResulValues.Add(res_.Result);

            // Only the flag "*" marks a result abnormal (A); any other flag, including an empty
            // one, gives N.
            if (res_.Flag == "*")
                result.f07_ResultAbnormal.Add("A");
            else
                result.f07_ResultAbnormal.Add("N");

            result.f09_ResultStatus = "F";
            result.f11_PerformingTech = tech;

            result.f11_VerifyingTech = tech;

            // Start and completion times both copy the order's report timestamp, so that timestamp
            // must be set before any results are added.
            result.f12_StartedTimestamp = order.f23_ResultsReportTimestamp;
            result.f13_CompletedTimestamp = order.f23_ResultsReportTimestamp;

        }

        #endregion
        #region Parsing

        private PacketBuffer Generate_xAstm(List<string> list)
        {
            try
            {
                xAstmStorage storage = new xAstmStorage();
                // seqNr is reset here so that every message numbers its results from 1.
                seqNr = 1;
                

                xAstmHeader hdr = storage.Header;
                hdr.f12_ProcessingID = "P";
                hdr.f05_SenderId.Add("StatusPlus");
                hdr.f14_Timestamp = DateTime.Now;
                

                xAstmPatient patient = new xAstmPatient(storage);
                hdr.Patients.Add(patient);
                

                /*
                 * Is it PatientId or Seq No ?
                 */
                string specId = string.Empty;
                // By default the sequence number becomes the specimen id; with use_sequenceno
                // false the patient id is used instead. Both values are still stored on the
                // patient.
                if (m_params.ParamBool("use_sequenceno", "True"))
                {
                    specId = returnField(m_fld["Seq"]);
                }
                else
                {
                    specId = returnField(m_fld["Patientid"]);
                }

                patient.f03_PracticeId = returnField(m_fld["Patientid"]);
                patient.f04_LabId =returnField(m_fld["Seq"]);

                // One word becomes the first name, and two words become first then last name.
                // Three or more words leave the name unset. An empty field splits into one empty
                // word and so sets an empty first name.
                string[] PatientName = returnField(m_fld["PatientName"]).Split(' ');

                switch (PatientName.Length)
                {
                    case (1):
                        patient.f06_Patient.c02_FirstName = PatientName[0];
                        break;
                    case (2):
                        patient.f06_Patient.c02_FirstName = PatientName[0];
                        patient.f06_Patient.c01_LastName = PatientName[1];
                        break;
                    default:
                        break;

                }
                // op naam
                tech = returnField(m_fld["OperatorID"]);

                // tech was just taken from the operator field. addResult copies it into each
                // result, so it must be set before any add call below.
                xAstmOrder order = new xAstmOrder(storage);

                patient.Orders.Add(order);
                order.f03_SpecimenIds.Add(specId);
                string test = returnField(m_fld["StripType"]);
                string product = "UA";
                // Only the exact strip type "CLINITEST HCG" selects the hCG product; any other
                // value, including an empty field, is treated as UA.
                if (returnField(m_fld["StripType"]).ToString() == "CLINITEST HCG")
                {
                    product = "hCG";
                }
                order.f05_TestIds.Add(new xAstmTestInfo(storage)
                {
                    c04_TestCode = product
                });
                order.f06_Priorities.Add("R");
                order.f12_ActionCode = "N"; // N = None , O = Order , A = Append , C = Cancel  
                order.f16_SpecimenDescriptor.c01_SpecimenType = "URN";
                string reportTimestamp = returnField(m_fld["Date"]) + " " + returnField(m_fld["Time"]);
                // The date and time fields are joined with a space and parsed. If parsing fails,
                // the report timestamp becomes DateTime.MinValue.
                DateTime.TryParse(reportTimestamp , out order.f23_ResultsReportTimestamp); 
                order.f26_RecordType = "F";

                int pos = 0;
                // UA records add colour and clarity results first and start their result triples
                // at field 12; hCG records start them at field 10.
                if (product == "UA")
                {
                    addColor(storage, order, m_us["Color"]);
                    addClarity(storage, order, m_us["Clarity"]);
                    pos = m_us["tests"];
                }
                else
                {
                    pos = m_immunostrip["tests"];
                }

                // Walks triples up to field 45: for UA the code fields are 12, 15, …, 45, and for
                // hCG they are 10, 13, …, 43. The loop stops early when the record runs out of
                // fields, and a triple with an empty code field is skipped.
                for (int i = pos; i < 46; i = i + 3)
                {
                    if (i >= lines.Count)
                        break;

                    if (!string.IsNullOrEmpty(lines[i]))
                    {
                        addNormalResult(storage, order, i);

                    }
                }

                PacketBuffer pb_ = new PacketBuffer();

                storage.Serialize(pb_);

                return pb_;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.Message);
            }

            return null;
        }

        public eAstm1381ParseResult GetFrame()
        {
            // Position of the first carriage return (byte 13), or a negative value when none has
            // arrived.
            int End = Buffer.GetPatternPosition((byte)13);
            if (End<0)
                return eAstm1381ParseResult.NeedMoreInfo;

            // The bytes before the carriage return are split on commas into the field list that
            // replaces lines.
            lines = Buffer.GetRangeCopyAsString(0, End).ToString().Split(',').ToList();

            // Bytes after the carriage return are copied out, the buffer is cleared and the copy
            // is written back, so a partial next record is kept.
            var rest = Buffer.GetRangeCopy(End + 1, Buffer.Length - End - 1);
            Buffer.Clear();
            Buffer.Write(rest, rest.Length);
            return eAstm1381ParseResult.Complete;
        }

        public void AppendData(PacketBuffer pb_)
        {
            // Appends the first Length bytes of the incoming buffer to Buffer.
            Buffer.Write(pb_.RawUnsafeBuffer, pb_.Length);
        }

        class uResult
        {
            public string testCode;
            public string Result;
            public string Flag;
            public uResult()
            {

            }
        }
        #endregion
    }
}
