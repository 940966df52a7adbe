/*
 * Configures an HL7 orders translator. At initialization it fixes the timestamp format and, when
 * enabled, builds the race code map in m_mapRace. Device info requests get a reply describing this
 * module as an HL7 orders device.
 */
using System.Net.Sockets;
using System.Xml.XPath;

using prineTia.Framework;

namespace prineTia.Translator.GEOrders {
    ///<summary>GE HL7 Translator Plug-In</summary>
    public class QuaritoGEOrders : xHl7TranslatorBase {
        //==========================================================================================
        // xObject base class overrides
        //------------------------------------------------------------------------------------------

        ///<summary>Constructor</summary>
        public QuaritoGEOrders(xModule module_, xParamDictionary params_, IPluginActivator activator_) :
                    base(module_, params_, activator_) {}

        //==========================================================================================
        // xPluginBase overrides
        //------------------------------------------------------------------------------------------

        ///<summary>Initialize plug-in</summary>
        protected override void InitializeHl7Translator() {
            // Timestamps carry seconds, then four fractional digits, then a time zone offset.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");
            // m_mapRace is only assigned here when xlate_race is on. Each incoming code is a key,
            // so "B" becomes "AA" and "I" becomes "NA".
            if (m_params.ParamBool("xlate_race", "true"))
                m_mapRace = new xParamDictionary() {{"B","AA"},{"C","CA"},{"H","H"},{"I","NA"},{"O", "O"},{"A", "AS"}};
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_) {
            xmDeviceInfoAvailable xmAvailable = new xmDeviceInfoAvailable(ModuleUid);

            // The device UID repeats the module UID, so the reported device and the replying
            // module share one identity.
            xmAvailable.DevInfo = new DeviceInfo() {
                DeviceUid   = ModuleUid,
                DeviceType  = kvDeviceType.Hl7Orders,
                DeviceName  = ModuleName,
                DeviceDesc  = m_module.description
            };

            return xmAvailable;
        }
    }
}
