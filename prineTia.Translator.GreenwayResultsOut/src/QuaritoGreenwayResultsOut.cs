/*
 * Rewrites outgoing HL7 result storage for the receiving system. Initialization sets the timestamp
 * format and, when enabled, builds race and relationship code maps. Device-info requests are
 * answered with this module's own identity. Each storage is sanitized and then has its order and
 * observation-request segments rewritten before it is returned.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.GreenwayResultsOut
{
    public class QuaritoGreenwayResultsOut : xHl7TranslatorBase
    {
        public QuaritoGreenwayResultsOut(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_) { }

        protected override void InitializeHl7Translator ()
        {
            m_xHL7Impl.SetDateTimeFormat ("yyyyMMddHHmmss");

            // The map is built only when the parameter is true, which is its default; otherwise it
            // is not assigned here.
            if (m_params.ParamBool ("xlate_race", "true"))
            {
                m_mapRace = new xParamDictionary
                {
                    { "AA",  "B" },
                    { "CA",  "C" },
                    { "H",  "H" },
                    { "NA",  "I" },
                    { "O",  "O" },
                    { "AS",  "A" },
                    { "U",  "U" },
                    { "PI",  "P" }
                };
            }
            if (m_params.ParamBool ("xlate_relationship", "true"))
            {
                m_mapRelationship = new xParamDictionary
                {
                    { "SEL",  "1"  },
                    { "SPO",  "2"  },
                    { "OTH",  "5"  },
                };
            }
        }

        /// <summary>
        /// Reports this module's uid, name and description, typed as an application.
        /// </summary>
        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq (xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xmAvailable = new xmDeviceInfoAvailable (ModuleUid);
            xmAvailable.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Application,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            return xmAvailable;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                SanitizeAll (storage_, false);

                // Only the first patient's orders are rewritten; an empty patient list throws, and
                // the catch records it.
                foreach (var orc in storage_.Header.Patients[0].ORC)
                {
                    // Every order gets the same placer order number, the visit id from PV1 field
                    // 19.
                    orc.f02_PlacerOrderNumber = storage_.Header.Patients[0].PV1.f19_VisitId;

                    foreach (var obr in orc.OBR)
                    {
                        obr.f24_DiagnosticServiceId = "Lab";
                        // Only an exact "S" is changed; every other status passes through
                        // unchanged.
                        if (obr.f25_ResultStatus == "S")
                        {
                            obr.f25_ResultStatus = "P";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is appended to the storage's error list instead of being rethrown,
                // so any changes made before the failure remain and the storage is still returned.
                storage_.ErrorList.Add("Greenway Exception:\n" + ex.Message);
            }
            return storage_;
        }
    }
}
