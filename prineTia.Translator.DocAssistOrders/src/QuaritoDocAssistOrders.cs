/*
 * Customizes the shared HL7 translator base: the base is expected to call the initializer that
 * fixes the HL7 date-time pattern, and device-info requests are answered from the module's own
 * identity.
 */
using prineTia.Framework;

namespace prineTia.Translator.DocAssistOrders
{
    public class QuaritoDocAssistOrders : xHl7TranslatorBase
    {
        public QuaritoDocAssistOrders(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_)
        {
        }

        protected override void InitializeHl7Translator()
        {            
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable xmda = new xmDeviceInfoAvailable(ModuleUid);

            // The same ModuleUid serves as both reply sender and DeviceUid, so the module reports
            // itself as the device.
            xmda.DevInfo = new DeviceInfo() { DeviceUid = ModuleUid, DeviceType = kvDeviceType.quaritoExtLis, DeviceName = ModuleName, DeviceDesc = m_module.description };

            return xmda;
        }
    }
}
