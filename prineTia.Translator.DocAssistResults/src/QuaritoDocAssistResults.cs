/*
 * Rewrites parsed HL7 result messages in place. For every patient, the external ID is copied into
 * the internal ID. Every OBR under each order gets the visit ID as its filler order number, plus a
 * producer address built from its first OBX. Initialization sets the date format and, unless
 * disabled by parameters, creates relationship and sex code maps. Audit entries go either to a
 * queue, keyed on the first patient and first order, or to a file, and every method catches its
 * own exceptions.
 */
using System;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Translator.DocAssistResults
{
    public class QuaritoDocAssistResults : xHl7TranslatorBase
    {
        public QuaritoDocAssistResults(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        { }
        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");
            // Each map is built only when its parameter is true, which is the default. Child codes
            // SON, DAU and CHD all collapse to "3", and the sex map passes M, F and U through
            // unchanged.
            if (m_params.ParamBool("xlate_relationship", "true"))
                m_mapRelationship = new xParamDictionary { { "SEL", "1" }, { "SPO", "2" }, { "SON", "3" }, { "DAU", "3" }, { "CHD", "3" }, { "OTH", "4" } };

            if (m_params.ParamBool("xlate_sex", "true"))
                m_mapSex = new xParamDictionary { { "M", "M" }, { "F", "F" }, { "U", "U" } };
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            var xmRtn = new xmDeviceInfoAvailable(this.ModuleUid);
            xmRtn.DevInfo = new DeviceInfo()
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.WorkList,
                DeviceName = this.ModuleName,
                DeviceDesc = m_module.description
            };

            return xmRtn;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                base.SanitizeAll(storage_, false);

                foreach (var patient in storage_.Header.Patients)
                {
                    patient.f03_PatientIdInternal = patient.f02_PatientIdExternal;

                    foreach (var commonOrder in patient.ORC)
                    {
                        foreach (var observationRequest in commonOrder.OBR)
                        {
                            // The visit ID comes from the patient's PV1, so every OBR of one
                            // patient ends up with the same filler order number.
                            observationRequest.f03_FillerOrderNumber = patient.PV1.f19_VisitId;
                            // Only the first OBX is read, so an OBR without OBX keeps its
                            // filler field as it is. With "^" as component delimiter the result
                            // looks like "Name^Street^City^State^Zip".
                            if (observationRequest.OBX.Any())
                                observationRequest.f20_Filler1 = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}{8}",
                                    observationRequest.OBX[0].f15_ProducerId.c02_Name,
                                    storage_.ComponentDelimiter,
                                    observationRequest.OBX[0].f15_ProducerId.c03_Address,
                                    storage_.ComponentDelimiter,
                                    observationRequest.OBX[0].f15_ProducerId.c04_City,
                                    storage_.ComponentDelimiter,
                                    observationRequest.OBX[0].f15_ProducerId.c05_State,
                                    storage_.ComponentDelimiter,
                                    observationRequest.OBX[0].f15_ProducerId.c06_Zip);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is recorded, and the partly rewritten storage is
                // still returned.
                storage_.ErrorList.Add("DocAssist Exception:\n" + ex.Message);
            }

            return storage_;
        }

        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            try
            {
                // Only the first patient and its first order are audited, and the name is
                // formatted as "Last,First Initial".
                var xHL7Patient = storage_.Header.Patients[0];
                string name = xHL7Patient.f05_Patient.c01_LastName + "," + xHL7Patient.f05_Patient.c02_FirstName + " " + xHL7Patient.f05_Patient.c03_Initial;
                string mrn = xHL7Patient.f03_PatientIdInternal;
                string accesion = xHL7Patient.ORC[0].f02_PlacerOrderNumber;

                m_AuditQueue.CreateAuditEntry(storage_, "AuditQueEntry", mrn, accesion, name, m_AuditLimit, status_);
            }
            catch (Exception ex)
            {
                // Audit failures are logged with their stack trace and never propagate, so a
                // message without patients or orders is still processed.
                m_log.Error("Exception: " + ex.StackTrace);
            }
        }

        protected override void CreateFileAuditEntry(string message_, kvStatusCode status_)
        {
            try
            {
                m_AuditFile.CreateAuditEntry(message_, "File Audit", m_AuditLimit, status_);
            }
            catch (Exception ex)
            {
                m_log.Error("Exception: " + ex.StackTrace);
            }
        }
    }
}
