/*
 * Adjusts outgoing HL7 order messages in two stages: InitializeHl7Translator sets the date format
 * and builds code maps, each enabled by a parameter that defaults to true, and TranslateStorage
 * then rewrites each patient of a stored message in place and returns the same object.
 * ProcessDeviceInfoReq answers device queries separately from that message path.
 */
using System;


using prineTia.Framework;

namespace prineTia.Translator.MyChartOrders
{
    public class QuaritoMyChartOrders : xHl7TranslatorBase
    {
        public QuaritoMyChartOrders(xModule module_, xParamDictionary params_, IPluginActivator activator_) : base(module_, params_, activator_) { }
        protected override void InitializeHl7Translator()
        {
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss.ffffzzzz");

            // When a parameter is false, its map is not assigned here.
            if (m_params.ParamBool("xlate_race", "true"))
                m_mapRace = new xParamDictionary
                {
                    { "B", "AA" },          // Black or African American
                    { "C", "CA" },          // Caucasian
                    { "H", "H" },           // Hispanic/Latino
                    { "I", "NA" },          // Native American
                    { "O", "O" },           // Other
                    { "A", "AS" },          // Asian
                    { "X", "U" }            // Unknown Race
                };

            if (m_params.ParamBool("xlate_relationship", "true"))
                m_mapRelationship = new xParamDictionary
                {
                    { "1", "SEL" }, // Self
                    { "2", "SPO" }, // Spouse
                    { "5", "OTH" },  // Other
                };

            // Numeric and letter codes both map to the same output, so "1" and "M" both become
            // "M".
            if (m_params.ParamBool("xlate_sex", "true"))
                m_mapSex = new xParamDictionary
                {
                    { "M", "M" }, // Male
                    { "1", "M" }, // Male
                    { "0", "F" }, // Female
                    { "F", "F" }, // Female
                    { "N", "U" }, // Unknown
                };
        }
        /// <summary>
        /// Describes this module as a UNIT device, using its own uid, name and description.
        /// </summary>
        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_)
        {
            var xm = new xmDeviceInfoAvailable(this.ModuleUid);

            xm.DevInfo = new DeviceInfo
            {
                DeviceUid = this.ModuleUid,
                DeviceType = kvDeviceType.UNIT,
                DeviceName = this.ModuleName,
                DeviceDesc = m_module.description
            };
            return xm;
        }
        protected override xHL7Storage TranslateStorage(xHL7Storage storage_)
        {
            try
            {
                // The swap goes through a temporary because the external ID is overwritten first.
                foreach(var p in storage_.Header.Patients)
                {
                    var t = p.f02_PatientIdExternal;
                    p.f02_PatientIdExternal = p.f03_PatientIdInternal;
                    p.f03_PatientIdInternal = t;

                    // Add blank PV1 segment for mychart - data is ignored @ mychart
                    p.PV1 = new xHL7Visit(storage_);

                    // Each OBR's requested time is overwritten with its parent ORC's transaction
                    // time, even when it already has a value.
                    foreach (var orc in p.ORC)
                        foreach (var obr in orc.OBR)
                            obr.f06_RequestedTimeStamp = orc.f09_TransactionDateTime;
                }
            }
            catch(Exception e) { storage_.ErrorList.Add("MyChart Exception:\n" + e.Message); }

            return storage_;
        } // TranslateStorage
    } // QuaritoMyChartOrders
}
