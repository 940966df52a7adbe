/*
 * Adapts the engine's HL7 translator base in three steps. Initialization sets an HL7 2.6 timestamp
 * format and fills lookup tables chosen by parameters. Device-info requests get a translator
 * description, and each storage passes through with one visit-ID change.
 */
using prineTia.Framework;

namespace prineTia.Translator.TelteRix
{
    public class QuaritoTelteRix : xHl7TranslatorBase
    {
        public QuaritoTelteRix(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        #region xHL7TranslatorBase override methods

        protected override void InitializeHl7Translator()
        {
            // Transform to HL7 ver. 2.6
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");
            // Each table is built only when its flag is true, and an absent flag counts as true; a
            // false flag leaves that field unassigned here.
            if (m_params.ParamBool("xlate_race", "true"))
                m_mapRace = new xParamDictionary
                            {
                                // per https://www.hl7.org/fhir/valueset-v3-Race.txt, core fhir termserver
                                { "2054-5", "AA" },
                                { "2106-3", "CA" },
                                { "2135-2", "H" },
                                { "1002-5", "NA" },
                                { "2186-5", "O" }
                            };

            if (m_params.ParamBool("xlate_relationship", "true"))
                m_mapRelationship = new xParamDictionary
                                    {
                                        { "1", "SEL" }, // Self
                                        { "2", "SPO" }, // Spouse
                                        { "3", "CHD" }, // Child
                                        { "4", "OTH" }  // Other
                                    };

            // Both N and U become U, so two incoming codes fold into one outgoing value.
            if (m_params.ParamBool("xlate_sex", "true"))
                m_mapSex = new xParamDictionary
                           {
                               { "M", "M" },
                               { "F", "F" },
                               { "U", "U" },
                               { "N", "U" }
                           };
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xmAvail = new xmDeviceInfoAvailable(ModuleUid);
            // Uses ModuleUid for both the reply and the device, so the reply describes this module
            // itself.
            xmAvail.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Translator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            return xmAvail;
        }

        /// <summary>
        /// Reads Patients[0] unchecked and sets only that patient's PV1-19, overwriting any visit
        /// ID; the same storage is changed and returned.
        /// </summary>
        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            // Transform to HL7 ver. 2.6
            storage_.Header.Patients[0].PV1.f19_VisitId = storage_.Header.f10_MessageControlId;

            return storage_;
        }

        #endregion
    }
}
