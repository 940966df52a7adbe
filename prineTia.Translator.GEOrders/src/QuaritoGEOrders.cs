/*
 * Adjusts incoming HL7 order messages for one merge-orders device. Initialization fixes the date
 * format and can build a race-code map. Device info requests are answered from the module's own
 * identity. Each stored message may have its first patient's external identifier replaced, as
 * chosen by the pid_field parameter.
 */
using prineTia.Framework;



namespace prineTia.Translator.GEOrders
{
    public class QuaritoGEOrders : xHl7TranslatorBase
    {
		
		
        public QuaritoGEOrders(xModule module_, xParamDictionary params_, IPluginActivator activator_) 
			: base(module_, params_, activator_)
		{
		}

		protected override void InitializeHl7Translator()
		{
			m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");
            // The race map is built only when xlate_race is true, which is the default; otherwise
            // this method leaves m_mapRace untouched.
            if (m_params.ParamBool("xlate_race", "true"))
			{
                m_mapRace = new xParamDictionary { { "B", "AA" }, { "C", "CA" }, { "H", "H" }, { "I", "NA" }, { "O", "O" }, { "A", "AS" } };
			}
		}
		
       protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            // The reply carries this module's own UID both as sender and as device UID.
            xmDeviceInfoAvailable xm = new xmDeviceInfoAvailable(ModuleUid);
            xm.DevInfo = new DeviceInfo()
            {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.vMergeOrders,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };

            return xm;
        }

		protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            // For example, with pid_field=3 the internal identifier overwrites the external one;
            // values other than 3 or 4 leave the message unchanged.
            int nPid = m_params.ParamInt("pid_field", "2");
            switch (nPid)
            {
                case 2: // The patient id in PID2 is kept as it is
                    break;
                case 3:
                    // Only the first patient in the header is rewritten.
                    storage_.Header.Patients[0].f02_PatientIdExternal = storage_.Header.Patients[0].f03_PatientIdInternal;
                    break;
                case 4:
                    storage_.Header.Patients[0].f02_PatientIdExternal = storage_.Header.Patients[0].f04_AlternatePatientID;
                    break;

            }
            return storage_;
        }
    }



}
