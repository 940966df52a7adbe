/*
 * Translates HL7 result storages from a device. On startup it sets the internal date-time format
 * and, unless xlate_race is false, builds a race code map. Each storage goes through
 * TranslateStorage, which sanitizes it, rewrites the first patient's PV1 location according to the
 * location setting, sets every ORC control code to RE and copies the internal patient ID into the
 * external one. Audit entries record the first patient's name, internal ID and the first order's
 * filler number, or the raw message for file audits.
 */
using System;
using System.IO;
using prineTia.Framework;

namespace prineTia.Translator.GEResults
{
    public class QuaritoGEResults : xHl7TranslatorBase
    {
        public QuaritoGEResults(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        { }

        #region Base Translator Methods

        protected override void InitializeHl7Translator()
        {
            //  set date and time for internal format
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

            //  translate race
            if (m_params.ParamBool("xlate_race", "true"))
            {
                // Maps incoming race codes to single letters, e.g. AA becomes B and CA becomes C;
                // when xlate_race is false, m_mapRace is not assigned here.
                m_mapRace = new xParamDictionary
                {
                    { "AA", "B" },
                    { "CA", "C" },
                    { "H", "H" },
                    { "NA", "I" },
                    { "O", "O" },
                    { "AS", "A" },
                    { "U", "U" },
                    { "PI", "P" }
                };
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            // Reports this module as an IAI device, using ModuleUid both for the message and as
            // the device UID.
            xmDeviceInfoAvailable info = new xmDeviceInfoAvailable(ModuleUid)
            {
                DevInfo = new DeviceInfo()
                {
                    DeviceUid = ModuleUid,
                    DeviceType = kvDeviceType.IAI,
                    DeviceName = ModuleName,
                    DeviceDesc = m_module.description
                }
            };
            return info;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            // Any exception is caught and its message is added to ErrorList. The storage is still
            // returned, so edits made before the failure stay in place.
            try
            {
                // General fixes
                SanitizeAll(storage_, false);

                // The default is "1"; any value other than "1" or "2" leaves the location
                // unchanged.
                string location = m_params.ParamString("location", "1");

                switch (location)
                {
                    case "1":
                        // Example: with facility name X, the point of care becomes X, and the
                        // facility and description become empty.
                        storage_.Header.Patients[0].PV1.f03_PatientLocation.c01_PointOfCare = storage_.Header.Patients[0].PV1.f03_PatientLocation.c04_FacilityName;
                        storage_.Header.Patients[0].PV1.f03_PatientLocation.c04_FacilityName = string.Empty;
                        storage_.Header.Patients[0].PV1.f03_PatientLocation.c09_LocationsDescription = string.Empty;
                        break;
                    case "2":
                        // Mode 2 keeps the facility name and clears only the point of care and the
                        // description.
                        storage_.Header.Patients[0].PV1.f03_PatientLocation.c01_PointOfCare = string.Empty;
                        storage_.Header.Patients[0].PV1.f03_PatientLocation.c09_LocationsDescription = string.Empty;
                        break;
                    default:
                        break;
                }

                //  Override order control code
                foreach (var order in storage_.Header.Patients[0].ORC)
                    order.f01_OrderControl = "RE";

                //  External ID = internal
                storage_.Header.Patients[0].f02_PatientIdExternal = storage_.Header.Patients[0].f03_PatientIdInternal;

                // This runs after every field edit, so an earlier exception skips it.
                storage_.Header.Patients[0].TrimBlankFields = false;
            }
            catch (Exception ex)
            {
                // handle ge exception 
                storage_.ErrorList.Add("GE Exception:\n" + ex.Message);
            }
            return storage_;
        }

        /// <summary>
        /// Create an audit entry for the supplied storage.
        /// </summary>
        /// <param name="storage_"></param>
        /// <param name="status_"></param>
        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            var p = storage_.Header.Patients[0];
            // Built as "Last,First I", with the separators present even when parts are empty.
            string patName = p.f05_Patient.c01_LastName + "," + p.f05_Patient.c02_FirstName + " " + p.f05_Patient.c03_Initial;
            string patientId = p.f03_PatientIdInternal;
            // Only the first ORC's filler order number is audited.
            string orderNumber = p.ORC[0].f03_FillerOrderNumber;

            CreateAudit.CreateAuditEntry(m_AuditQueue, storage_,
                "AuditQueEntry", patientId, orderNumber, patName,
                m_AuditLimit, status_);
        }

        protected override void CreateFileAuditEntry(string message_, kvStatusCode status_)
        {
            CreateAudit.CreateAuditEntry(m_AuditFile, message_,
                "File Audit", m_AuditLimit, status_);

        }

        #endregion
    }
}
