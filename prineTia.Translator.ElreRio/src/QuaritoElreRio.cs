/*
 * Configures an HL7 translator module: at initialization it sets the date-time format and, when
 * each configuration flag is on, installs lookup tables that replace race, relationship and sex
 * codes with HL7 values. It also answers device-information requests with the module's own
 * identity and description.
 */
using prineTia.Framework;

namespace prineTia.Translator.ElreRio
{
    public class QuaritoElreRio : xHl7TranslatorBase
    {
        public QuaritoElreRio(xModule module_, xParamDictionary params_, IPluginActivator activator_) 
            : base(module_, params_, activator_)
        {
        }

        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");

            // Each table is built only when its flag is on; otherwise the field is not assigned
            // here.
            if (this.m_params.ParamBool("xlate_race", "true"))
            {
                m_mapRace = new xParamDictionary()
                {
                    { "B", "AA" },
                    { "C", "CA" },
                    { "H", "H" },
                    { "I", "NA" },
                    { "O", "O" },
                    { "A", "AS" }
                };
            }

            if (this.m_params.ParamBool("xlate_relationship", "true"))
            {
                // Only codes 1, 2 and 5 have entries.
                m_mapRelationship = new xParamDictionary()
                {
                    { "1", "SEL" }, //self
                    { "2", "SPO" }, //spouse
                    { "5", "OTH" }  //other
                };
            }

            if (this.m_params.ParamBool("xlate_sex", "true"))
            {
                // Both N and U map to U, so the two inputs give the same output.
                m_mapSex = new xParamDictionary()
                {
                    { "M", "M" },
                    { "F", "F" },
                    { "U", "U" },
                    { "N", "U" }
                };
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            // The same ModuleUid identifies both the reply and the described device.
            xmDeviceInfoAvailable available = new xmDeviceInfoAvailable(ModuleUid);
            available.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.TRANSLATOR,
                DeviceName = this.ModuleName,
                DeviceDesc = m_module.description
            };

            return available;
        }
    }
}
