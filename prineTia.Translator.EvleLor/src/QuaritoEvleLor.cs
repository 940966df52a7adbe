/*
 * Sets up an HL7 translator module by fixing the date-time format and building code maps for
 * relationship, sex and race, each of which can be switched off by a parameter flag. The maps are
 * assigned to fields inherited from the base translator. A second override answers a device-info
 * request with a message that describes this module as a translator.
 */
using prineTia.Framework;

namespace prineTia.Translator.EvleLor
{
    public class QuaritoEvleLor : xHl7TranslatorBase
    {
        public QuaritoEvleLor(xModule module_, xParamDictionary params_, IPluginActivator activator_)
           : base(module_, params_, activator_)
        {
        }

        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");

            // When this flag is false, m_mapRelationship is not assigned by this method, so no
            // relationship table is built here.
            if (m_params.ParamBool("xlate_relationship", "true"))
            {
                // Several source codes map to one target: HU and SP both become SPO, so the
                // reverse lookup is ambiguous.
                m_mapRelationship = new xParamDictionary()
                {
                    { "BR", "BRO" },    // Brother
                    { "DA", "DAU" },    // Daughter
                    { "FA", "FTH" },    // Father
                    { "MO", "MTH" },    // Mother
                    { "OT", "OTH" },    // Other
                    { "SE", "SEL" },    // Self
                    { "SI", "SIS" },    // Sister
                    { "SN", "SON" },    // Son
                    { "SP", "SPO" },    // Spouse
                    { "HU", "SPO" },    // Husband
                    { "Wi", "SPO" },    // Wife
                    { "CH", "CHD" },    // Child
                    { "IN", "EXF" },
                    { "FR", "FND" },    // 'Friend'
                };
            }
            if (m_params.ParamBool("xlate_sex", "true"))
            {
                // O is folded into U, so "other" and "unknown" both reach the receiver as U; codes
                // not listed here have no entry.
                m_mapSex = new xParamDictionary()
                {
                    { "M", "M" },      // Male
                    { "F", "F" },      // Female
                    { "O", "U" },      // From 'other' to 'unknown'
                    { "U", "U" },      // 'Unknown'
                };
            }
            if (m_params.ParamBool("xlate_race", "true"))
            {
                // Keys are single letters and the values are the receiving system's race codes,
                // for example B becomes AA.
                m_mapRace = new xParamDictionary()
                {
                    { "B", "AA" },    // African American
                    { "C", "CA" },    // Caucasian
                    { "H", "H" },     // Hispanic or Latino
                    { "N", "NA" },    // Native American or Alaskan Native
                    { "O", "O" },     // Other
                    { "A", "AS" },    // Asian
                    { "U", "U" },     // Unknown
                    { "P", "PI" },    // Pacific Islander
                };
            }
        }


        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            // ModuleUid is used both as the reply's source and as the reported DeviceUid, so both
            // name the same module.
            xmDeviceInfoAvailable xmDevAvail = new xmDeviceInfoAvailable(ModuleUid);
            xmDevAvail.DevInfo = new DeviceInfo
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.Translator,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            return xmDevAvail;
        }
    }

}
