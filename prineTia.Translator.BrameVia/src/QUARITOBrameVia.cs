/*
 * Converts outgoing HL7 storage into version 2.3 ORU^R01 result messages and writes audit records.
 * At initialization it fixes the date format and can build relationship and sex code maps, each
 * switched by a parameter. TranslateStorage sanitizes the storage, stamps the header and moves the
 * first patient's external ID into the internal ID field. The audit entry then reads that internal
 * ID, together with the first patient's name and first order number.
 */
using System;
using prineTia.Framework;
namespace prineTia.Translator.BrameVia
{
    public class QuaritoBrameVia : xHl7TranslatorBase
    {
        public QuaritoBrameVia(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
        }

        protected override void InitializeHl7Translator()
        {
            // Timestamps render as fourteen digits, year through seconds, with no separators.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");
            // The default "true" means an unset parameter enables the mapping; when it is off this
            // method leaves the map untouched.
            if (m_params.ParamBool("xlate_relationship", "true"))
            {
                // SON, DAU and CHD all collapse to "3", so a daughter and a son get the same code.
                m_mapRelationship = new xParamDictionary { { "SEL", "1" }, { "SPO", "2" }, { "SON", "3" }, { "DAU", "3" }, { "CHD", "3" }, { "OTH", "4" } };
            }
            if (m_params.ParamBool("xlate_sex", "true"))
            {
                // Each listed sex code maps to itself, and only M, F and U are listed.
                m_mapSex = new xParamDictionary { { "M", "M" }, { "F", "F" }, { "U", "U" } };
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            var ret = new xmDeviceInfoAvailable(ModuleUid) { DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid, DeviceType = kvDeviceType.Lis, DeviceName = ModuleName, DeviceDesc = m_module.description
            } };
            return ret;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            SanitizeAll(storage_, false);
            var header = storage_.Header;
            // A missing parameter yields an empty namespace ID rather than omitting the field.
            header.f03_SendingApplication = new xHL7DH(storage_){NameSpaceID = m_params.ParamString("sending_app", "")};
            header.f04_SendingFacility = new xHL7DH(storage_){NameSpaceID = m_params.ParamString("sending_facility", "")};
            // Uses local time, not UTC.
            header.f07_Timestamp = DateTime.Now;
            header.f09_MessageType = "ORU^R01";
            header.f11_ProcessingId = "P";
            header.f12_VersionId = "2.3";
            // Touches only the first patient; the ID is trimmed, then the external field is
            // blanked so the ID appears only once.
            header.Patients[0].f03_PatientIdInternal = header.Patients[0].f02_PatientIdExternal.Trim();
            header.Patients[0].f02_PatientIdExternal = "";
            return storage_;
        }

        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_)
        {
            var patient = storage_.Header.Patients[0];
            // Builds "Last,First Initial", e.g. "Doe,Jane A".
            var name = patient.f05_Patient.c01_LastName+","+patient.f05_Patient.c02_FirstName+" "+patient.f05_Patient.c03_Initial;
            var patientId = patient.f03_PatientIdInternal;
            var orderNo = patient.ORC[0].f02_PlacerOrderNumber;
            CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", patientId, orderNo, name, m_AuditLimit, status_);
        }

        protected override void CreateFileAuditEntry(string message_, kvStatusCode status_)
        {
            CreateAudit.CreateAuditEntry(m_AuditFile, message_, "File Audit", m_AuditLimit, status_);
        }
    }
}
