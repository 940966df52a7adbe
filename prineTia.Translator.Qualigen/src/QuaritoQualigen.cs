/*
 * Connects an analyzer module to the framework. It answers device-info requests, opens its
 * resource on run, and passes incoming data chunks to an xQualigenParseState. That parse state
 * calls OnResultsAvailable once for each parsed result. The callback serializes the ASTM storage
 * into a binary blob inside an xwmResults wire message. It then posts the message to the parent,
 * addressed to the data server Uid from ConfigDb, and also hands it to the wire message router.
 * InitializeTranslator sets up the parse state and router, and DestroyTranslator releases the
 * parse state's timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using prineTia.Framework;

namespace prineTia.Translator.Qualigen
{
    public class QuaritoQualigen: xTranslatorBase, IQualIgen
    {
        string module;
        public QuaritoQualigen(xModule module_, xParamDictionary params_, IPluginActivator activator_):
            base(module_, params_, activator_)
        {
            module = module_.module_name;
        }

        xQualigenParseState m_ps = new xQualigenParseState();

        xWireMessageRouter m_router = new xWireMessageRouter();

        /// <summary>
        /// Connected QUARITO module Uid.
        /// </summary>
        Guid m_ResourceUid = Guid.Empty;

        /// <summary>
        /// Initializes QUARITO Qualigen translator.
        /// </summary>
        protected override void InitializeTranslator()
        {
            // This object is passed both as the translator, from which the parse state takes its
            // logger, and as the result callback; initialize also creates the parse state's
            // disarmed 2000 ms timer.
            m_ps.initialize(this, this, m_params, module);
            m_router.Initialise(this, m_module);
        }

        /// <summary>
        /// Destroys QUARITO Qualigen translator.
        /// </summary>
        protected override void DestroyTranslator()
        {
            m_ps.Destroy();
        }

        public override void ReceiveMessage(xmIMessage xm_)
        {
            // The dynamic cast makes the runtime pick the HandleMessage overload that matches the
            // message's actual type, so every message type that reaches here needs an overload or
            // the binder throws at runtime.
            HandleMessage((dynamic)xm_);
        }

        void HandleMessage(xmDeviceInfoReq xm_)
        {
            var response = new xmDeviceInfoAvailable(ModuleUid);
            response.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Translator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            PostToParent(response);
        }

        void HandleMessage(xmRun xm_)
        {
            // Run only asks the connector to open the resource; the resource Uid arrives later in
            // xmResourceOpen and is kept until xmResourceClosed resets it.
            m_Connector.Post(new xmOpenResource(ModuleUid));
        }

        void HandleMessage(xmResourceOpen xm_)
        {
            m_log.Debug2("HandleMessage(xmConnected)");

            m_ResourceUid = xm_.ResourceUid;
        }

        void HandleMessage(xmResourceClosed xm_)
        {
            m_log.Debug4("Disconnected");
            m_ResourceUid = Guid.Empty;
        }

        void HandleMessage(xmDataAvailable xm_)
        {
            // A chunk may hold only part of a result; the parse state accumulates chunks and
            // parses them after its timeout.
            m_ps.HandleData(xm_.Data);
        }

        void HandleMessage(xmError xm_)
        {
            m_log.Error(xm_.Message);
        }

        public void OnResultsAvailable(xAstmStorage storage)
        {
            // Called by the parse state from its timer callback, once for each line that produced
            // a storage; the storage is serialized into pb, and the written bytes are copied into
            // the message blob.
            PacketBuffer pb = new PacketBuffer();

            storage.Serialize(pb);

            xwmResults wm = new xwmResults
            {
                SendingEntityUidType = kvKey.Translator,
                SendingEntityUid = ConfigDb.Instance.EngineUid,
                RecipientEntityUidType = kvKey.Contact,
                RecipientEntityUid = Guid.Empty,
                SourceDeviceUid = ModuleUid,
                BlobType = kvKey.AstmBlob,
                BinaryBlob = pb.GetRangeCopy(0, pb.Length),
            };

            // The routed message goes to the data server Uid read from ConfigDb, while the
            // recipient contact Uid inside the wire message stays empty.
            PostToParent(new xmRoutedWireMessage(ModuleUid, ConfigDb.Instance.QuaritoDataServerUid, wm));

            // Resets the parse state so the next data chunk arms the timeout again; the timer
            // callback also does this after all lines.
            m_ps.parseState = xParseState.None;

            // The same wire message is also handed to the local router.
            m_router.RouteMessage(wm);
        }

        public void OnResultError(string error)
        {
            m_log.Error("Result not sent: " + error);
        }

        /// <summary>
        /// Returns the trimmed text after the first comma of the first line containing field, or an
        /// empty string when no line matches; e.g. "AssayIdentification,300020" with field
        /// "AssayIdentification" gives "300020". Matching is by substring, so the first line that
        /// contains the name wins.
        /// </summary>
        private string getFieldValue(List<string> lines, string field)
        {
            //  AssayIdentification,300020
            var d = lines.Find(s => s.Contains(field));
            if (String.IsNullOrEmpty(d))
            {
                return String.Empty;
            }
            var l = d.Split(',');
            return l[1].Trim();
        }

        private class QualResult
        {
            public decimal? value = null;
            public string units = String.Empty;
        }

        /// <summary>
        /// Splits the value into numeric characters (digits, '.', '+', '-') and units (everything
        /// else); e.g. "270.561+ U/ML" gives val "270.561+" and units " U/ML". NumberStyles.Number
        /// accepts the trailing sign, so value becomes 270.561, and value stays null when nothing
        /// parses.
        /// </summary>
        private QualResult extractQualResult(string value)
        {
            QualResult result = new QualResult();
            string val = string.Empty;

            for(int i=0;i<value.Length; i++)
            {
                if (Char.IsNumber(value[i]) || value[i] == '.' || value[i] == '+' || value[i] == '-')
                {
                    val += value[i];
                }
                else
                {
                    result.units += value[i];
                }
            }

            if (val != string.Empty)
            {
                decimal d;
                if(Decimal.TryParse(val, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                {
                    result.value = d;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a one-patient, one-order, one-result ASTM storage from "Name,value" lines and
        /// returns it serialized; it returns null when the Result field yields no number, or when
        /// any step throws, after logging the message.
        /// </summary>
        private PacketBuffer Generate_xAstm(List<string> list)
        {
            try
            {
                PacketBuffer pb = new PacketBuffer();

                QualResult qr = extractQualResult(getFieldValue(list, "Result"));

                if(qr.value == null)
                {
                    return null;
                }
                //      Result,270.561+ U/ML,

                //  R|1|^^^TFT_CONTROL^2|Ts|1672-5||||55.9203648|F|||202005191709197938

                //      HEADER
                xAstmStorage storage = new xAstmStorage();
                xAstmHeader header = storage.Header;
                header.f12_ProcessingID = "P";
                header.f05_SenderId.Add("Qualigen");
                header.f14_Timestamp = DateTime.Now;
                //      PATIENTS
                xAstmPatient pat = new xAstmPatient(storage);
                header.Patients.Add(pat);
                {
                    //      ORDER
                    xAstmOrder order = new xAstmOrder(storage);
                    //      ADD to patient
                    pat.Orders.Add(order);
                    // Each generated order takes a new persisted sequence number as its specimen
                    // id.
                    order.f03_SpecimenIds.Add(createSequenceNumber());
                    //      Test Code Assay Identification, TestCode
                    order.f05_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = getFieldValue(list, "Assay Identification") });
                    ////     Priority
                    order.f06_Priorities.Add("R");
                    //      Action Code
                    order.f12_ActionCode = "N";
                    //      Specimen Descriptor |||||4^mL
                    order.f16_SpecimenDescriptor.c01_SpecimenType = String.Empty;
                    //      Results Report timestamp Date/Time
                    DateTime.TryParse(getFieldValue(list, "Date/Time"),out order.f23_ResultsReportTimestamp);

                    order.f26_RecordType = "F";
                    {
                        //     ITEM RESULT NUMBER
                        int resultNumber = 1;

                        xAstmResult result = new xAstmResult(storage);
                        order.Results.Add(result);
                        result.f02_SequenceNr = resultNumber++;

                        {
                            result.f03_TestIds.Add(new xAstmTestInfo(storage) { c04_TestCode = getFieldValue(list, "Assay Identification") });
                        }
                        //      Result Value
                        result.f04_ResulValues.Add(qr.value.ToString());
                        //      Normal Hi/Lo
                        result.f07_ResultAbnormal.Add("N");
                        //      Result Status
                        result.f09_ResultStatus = "F";
                        //      Started timestamp 
                        result.f12_StartedTimestamp = order.f23_ResultsReportTimestamp;
                    }
                }

                storage.Serialize(pb);

                return pb;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.Message);
            }
            return null;
        }


        /// <summary>
        /// Reads the module's sequence_number parameter, increments it and writes it back; starting
        /// from the default "0", the first call returns "1" and the next returns "2".
        /// </summary>
        private string createSequenceNumber()
        {
            var param = ConfigDb.Instance.ReadParams("translator", null, module);
            int seqNumber = param.ParamInt("sequence_number", "0");
            seqNumber++;

            // Ensures the key exists before the assignment below, which then stores the
            // incremented value either way.
            if (!param.ContainsKey("sequence_number"))
            {
                param.Add("sequence_number", seqNumber.ToString());
            }
            param["sequence_number"] = seqNumber.ToString();
            ConfigDb.Instance.InsertOrReplaceParams(param, module);

            return seqNumber.ToString();
        }
    }
}
