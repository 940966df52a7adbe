/*
 * Adapts incoming HL7 lab orders. Initialization sets the date format and builds race and
 * relationship code maps unless their parameters are false. Device-info requests are answered as a
 * medical device. Each stored message gets an order number, parsed from every ORC's placer group
 * number, copied into that ORC's OBR requests. Parsing errors are recorded on the storage instead
 * of thrown.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.BelbeTia
{
    public class QuaritoBelbeTia : xHl7TranslatorBase
    {
        public QuaritoBelbeTia(xModule module_, xParamDictionary params_, IPluginActivator activator_) 
          : base(module_, params_, activator_)
        {
        }

        #region " overrides "

        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");

            // A missing parameter defaults to true, so the map is built unless the parameter is
            // explicitly false.
            if(m_params.ParamBool("xlate_race", "true"))
            {
                this.m_mapRace = new xParamDictionary
        {
                    { "B", "AA" },
                    { "C", "CA" },
                    { "H", "H" },
                    { "I", "NA" },
                    { "O", "O" },
                    { "A", "AS" }
        };
            }

            if(m_params.ParamBool("xlate_relationship","true"))
            {
                this.m_mapRelationship = new xParamDictionary
        {
                    { "1", "SEL" },
                    { "2", "SPO" },
                    { "5", "OTH" }
        };
            }
        }

        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            xmDeviceInfoAvailable response_xm = new xmDeviceInfoAvailable(ModuleUid);

            DeviceInfo di = new DeviceInfo();
            di.DeviceUid = ModuleUid;
            di.DeviceType = kvDeviceType.Medical;
            di.DeviceName = this.ModuleName;
            di.DeviceDesc = this.m_module.description;

            response_xm.DevInfo = di;

            return response_xm;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                string strPlacerGroup = string.Empty;
                string strOrderNumber = string.Empty;
                bool bup = false;

                // need to populate OBR 2
                foreach (xHL7CommonOrderSegment orc in storage_.Header.Patients[0].ORC)
                {
                    strPlacerGroup = orc.f04_PlacerGroupNumber;

                    // The order number is the text after the first dot, up to a second dot if
                    // there is one. For example, "A.123.B" gives index 2, index2 3 and order
                    // number "123". "A.123" gives "123".
                    int index = strPlacerGroup.IndexOf(".");

                    if (index == -1)
                        throw new Exception("ORC field 4 missing a Decimal Point");

                    index++;

                    int index2 = strPlacerGroup.Substring(index).IndexOf(".");

                    if (index2 != -1)
                    {
                        strOrderNumber = strPlacerGroup.Substring(index, index2);
                        bup = true;
                    }
                    else
                    {
                        strOrderNumber = strPlacerGroup.Substring(index);
                    }

                    foreach (xHL7ObservationRequest obr in orc.OBR)
                    {
                        obr.f02_PlacerOrderNumber = strOrderNumber;
                    }
                }

                // This is set if any ORC had a second dot, but it uses the placer group of the
                // last ORC processed.
                if(bup)
                {
                    storage_.Header.Patients[0].PV1.f19_VisitId = strPlacerGroup;
                }
            }
            catch (Exception ex_)
            {
                // OBRs updated before the failing ORC keep their new values, and the storage is
                // still returned.
                storage_.ErrorList.Add("Partner Exception:\n" + ex_.Message);
            }
            return storage_;
        }

        #endregion
    }
}
