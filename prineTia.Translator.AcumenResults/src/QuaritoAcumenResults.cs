/*
 * Translates HL7 storage for one module. At initialization it sets the timestamp format and, when
 * enabled, builds relationship and sex code maps. On request it reports itself as a translator
 * device. During translation it rewrites each patient's visit segment. Audit entries come either
 * from the first patient's name, internal id and first order's placer number, or from a raw
 * message for file audits.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.AcumenResults
{
    using HL7Patient = xHL7Patient;

    public class QuaritoAcumenResults : xHl7TranslatorBase
    {
        public QuaritoAcumenResults(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {

        }

        protected override void InitializeHl7Translator()
        {
            // Timestamps are fourteen digits: year first, down to seconds, with no separators or
            // zone.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

            // Each map is built only when its parameter is true or absent, since the default is
            // "true"; otherwise no map is assigned here.
            if (m_params.ParamBool("xlate_relationship", "true"))
            {
                // Son, daughter and child all collapse to code 3; codes not listed have no entry.
                m_mapRelationship = new xParamDictionary
                {
                    {"SEL", "1"},
                    {"SPO", "2"},
                    {"SON", "3"},
                    {"DAU", "3"},
                    {"CHD", "3"},
                    {"OTH", "4"},
                };
            }

            if (m_params.ParamBool("xlate_sex", "true"))
            {
                m_mapSex = new xParamDictionary
                {
                    {"M", "M"},
                    {"F", "F"},
                    {"U", "U"},
                };
            }
        }

        /// <summary>
        /// Return information for our device/module.
        /// </summary>
        override protected xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xmOut = new xmDeviceInfoAvailable(ModuleUid);
            xmOut.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Translator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description,
            };

            return xmOut;
        }

        /// <summary>
        /// Perform Xlate and other conversions on our storage object.
        /// </summary>
        override protected xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                SanitizeAll(storage_, true);

                foreach (var patient in storage_.Header.Patients)
                {
                    // Patients without a visit segment pass through untouched.
                    if (patient.PV1 != null)
                    {
                        // Location and referring doctor become newly constructed objects tied to
                        // this storage, and the admit time becomes the default value, discarding
                        // what the sender supplied.
                        patient.PV1.f03_PatientLocation = new xHL7LocationInfo(storage_);
                        patient.PV1.f08_ReferringDoc = new xHL7PhysicianInfo(storage_);
                        patient.PV1.f44_AdmitTimeStamp = default(DateTimeOffset);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception skips any remaining patients, is recorded in the error list, and
                // the storage is still returned.
                storage_.ErrorList.Add("Acumen Exception:\n" + e.Message);
            }


            return storage_;
        }

        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            // Indexing the first patient and first order throws if either list is empty.
            HL7Patient patient = storage_.Header.Patients[0];
            // The name is built as "Last,First Initial".
            string thisPatient = patient.f05_Patient.c01_LastName + "," + patient.f05_Patient.c02_FirstName + " " + patient.f05_Patient.c03_Initial;
            string thisAccountNumber = patient.f03_PatientIdInternal;
            string thisOrderNumber = patient.ORC[0].f02_PlacerOrderNumber;

            CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", thisAccountNumber, thisOrderNumber, thisPatient, m_AuditLimit, status_);
        }


        protected override void CreateFileAuditEntry(string message_, kvStatusCode status_)
        {
            CreateAudit.CreateAuditEntry(m_AuditFile, message_, "File Audit", m_AuditLimit, status_);
        }
    }
}
