/*
 * Reshapes outgoing HL7 result storages for one receiving partner and describes this module to the
 * engine. InitializeHl7Translator runs first to set the date format and build the optional code
 * maps. TranslateStorage then runs once per message and records any failure in the storage's
 * ErrorList instead of throwing. The audit overrides take the patient name, internal ID and first
 * placer order number from the storage and pass them, with the shared audit limit, to CreateAudit.
 */
using System;
using System.IO;
using System.Timers;

using prineTia.Framework;

namespace prineTia.Translator.JalroLio {
    /// <summary>
    /// Translator written for sending results to PrisaLix
    /// 
    /// Based off of: "PRISALIX Results Xmit Data Specs (QUARITO) V3.docx"
    /// </summary>
    public class QuaritoJalroLio : prineTia.Framework.xHl7TranslatorBase {

        public QuaritoJalroLio(xModule module_, xParamDictionary params_, prineTia.Framework.IPluginActivator activator_) : base(module_, params_, activator_) {

        }

        protected override void InitializeHl7Translator() {
            // Every date this translator writes uses this format, with the time included after the
            // date.
            m_xHL7Impl.SetDateTimeFormat("yyyyMMddHHmmss");   //Must be long format

            // Each map is created only when its parameter is on, and every parameter defaults to
            // true; otherwise this method leaves the map untouched. Keys are incoming codes and
            // values are what the receiver gets.
            if(m_params.ParamBool("xlate_race", "true")) {
                m_mapRace = new xParamDictionary {
                    { "AA", "2054-5" },
                    { "CA", "2106-3" },
                    { "H", "2135-2" },
                    { "NA", "1002-5" },
                    { "O", "2186-5" },
                    { "U", "U" }
                };
            }
            if(m_params.ParamBool("xlate_relationship", "true")) {
                m_mapRelationship = new xParamDictionary {
                    { "SEL", "1" },
                    { "SPO", "2" },
                    { "CHD", "3" },
                    { "OTH", "4" }
                };
            }
            if(m_params.ParamBool("xlate_sex", "true")) {
                m_mapSex = new xParamDictionary {
                    { "M", "M" },
                    { "F", "F" },
                    { "U", "U"}
                };
            }
        }

        /// <summary>
        /// Reports this module as a client device, reusing the module's own UID, name and
        /// description.
        /// </summary>
        protected override xmDeviceInfoAvailable ProcessDeviceInfoReq(xmDeviceInfoReq xm_) {
            xmDeviceInfoAvailable availableMsg = new xmDeviceInfoAvailable(ModuleUid);
            availableMsg.DevInfo = new DeviceInfo {
                DeviceUid = ModuleUid,
                DeviceType = kvDeviceType.CLIENT,
                DeviceName = ModuleName,
                DeviceDesc = m_module.description
            };
            return availableMsg;
        }

        protected override xHL7Storage TranslateStorage(xHL7Storage storage_) {
            // Any exception, such as a missing ZPS segment or a null PV1, lands in the catch and
            // becomes one ErrorList entry. Changes already made stay in place, and the storage is
            // still returned.
            try {
                var zefFound = false;
                // Convert metadata data into prineTia format
                SanitizeAll(storage_, false);

                // Perform translation.
                storage_.Header.f12_VersionId = "2.3";
                // The header is shared, so with several patients the processing ID keeps the last
                // patient's PV1.19 value. PV1 must be read here before it is set to null just
                // below.
                foreach(xHL7Patient patient in storage_.Header.Patients) {
                    //Copy DHN from visit
                    storage_.Header.f11_ProcessingId = patient.PV1.f19_VisitId;   //Unfortunately TP puts the DHN in PV1.19

                    //Clear PV1 segment - PrisaLix wants it empty
                    patient.PV1 = null;

                    // The ZPS check sits inside the result loop, so a patient with no OBX results
                    // never reaches it.
                    foreach(xHL7CommonOrderSegment orc in patient.ORC) {
                        foreach(xHL7ObservationRequest obr in orc.OBR) {
                            foreach(xHL7Result obx in obr.OBX) {
                                //Grab facility
                                if(patient.ZPS.Count == 0)
                                    throw new Exception("Requires a ZPS Segment!");
                                obx.f15_ProducerId = new xHL7ProducerInfo(storage_) {
                                    c01_ID = patient.ZPS[0].f02_FacilityMnemonic
                                };

                                // An ED-typed result marks the embedded document. zefFound is not
                                // reset between patients, so one found for an earlier patient also
                                // satisfies the check for later ones.
                                if(obx.f02_ValueType == "ED")
                                    zefFound = true;
                            }
                        }
                    }

                    if(!zefFound)
                        throw new Exception("Requires a ZEF Segment!");
                }
            } catch(Exception ex) {
                storage_.ErrorList.Add("PrisaLix Exception:\n" + ex.Message);
            }

            return storage_;
        }


        protected override void CreateAnAuditEntry(xHL7Storage storage_, kvStatusCode status_) {
            //Extract PII from HL7 storage
            var patient = storage_.Header.Patients[0];
            string name = patient.f05_Patient.c01_LastName + "," + patient.f05_Patient.c02_FirstName +
                          " " + patient.f05_Patient.c03_Initial;
            string mrn = patient.f03_PatientIdInternal;
            string acc = patient.ORC[0].f02_PlacerOrderNumber;

            // Create audit
            CreateAudit.CreateAuditEntry(m_AuditQueue, storage_, "AuditQueEntry", mrn, acc, name, m_AuditLimit, status_);
        }

        /// <summary>
        /// Audits a raw message string to the file audit target, using the same limit as the queue
        /// audit.
        /// </summary>
        protected override void CreateFileAuditEntry(string message_, kvStatusCode status_) {
            CreateAudit.CreateAuditEntry(m_AuditFile, message_, "File Audit", m_AuditLimit, status_);
        }


    }
}
