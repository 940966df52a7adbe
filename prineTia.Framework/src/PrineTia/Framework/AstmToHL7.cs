/*
 * Copies a parsed xAstmStorage tree into a new xHL7Storage tree, one HL7 patient for each ASTM
 * patient. ConvertAstmToHl7 fills the header first. It then walks each patient's comments, first
 * physician, orders and results in turn, copying fields into the matching HL7 segment objects.
 * Every new segment object is constructed with the same xHL7Storage that it ends up in.
 */
using System.Linq;


namespace prineTia.Framework
{
    public class AstmToHL7
    {
        public AstmToHL7()
        {
            
        }

        /// <summary>
        /// Each patient needs at least one physician. Each order needs at least one specimen id and
        /// test id. Each result needs at least one test id, result value and reference range. Only
        /// element zero of each of these is read, and further elements are dropped.
        /// </summary>
        public xHL7Storage ConvertAstmToHl7(xAstmStorage astmStorage)
        {
            // new object with FENVELIX header info
            var hl7 = new xHL7Storage();

            // Sending application and facility are fixed strings and the message type is always
            // ORM^O01. Only the timestamp comes from the input header.
            var hdr = new xHL7Header(hl7)
            {
                f03_SendingApplication = new xHL7DH(hl7) { NameSpaceID = @"FENVELIX prineTia" }
            ,
                f04_SendingFacility = new xHL7DH(hl7) { NameSpaceID = @"TorsaLor" },
                f07_Timestamp = astmStorage.Header.f14_Timestamp,
                f09_MessageType = "ORM^O01"
            };
            hl7.Header = hdr;

            foreach (var astmPt in astmStorage.Header.Patients)
            {
                var hl7pat = new xHL7Patient(hl7)
                {
                    f02_PatientIdExternal = astmPt.f03_PracticeId,
                    f03_PatientIdInternal = astmPt.f04_LabId,
                    f05_Patient = new xHL7PatientInfo(hl7)
                    {
                        c01_LastName = astmPt.f06_Patient.c01_LastName,
                        c02_FirstName = astmPt.f06_Patient.c02_FirstName,
                        c03_Initial = astmPt.f06_Patient.c03_Initial,
                        c04_Suffix = astmPt.f06_Patient.c04_Suffix
                    },
                    f06_MothersMaiden = new xHL7PatientInfo(hl7) {c01_LastName = astmPt.f07_MothersMaidenName },
                    f07_DOB = astmPt.f08_DOB,
                    f08_sex = astmPt.f09_Sex
                };
                hl7.Header.Patients.Add(hl7pat);

                // Only the comment source and the f04c2_CommentText component are carried into
                // each NTE attached to the patient.
                foreach (var astmC in astmPt.Comments)
                {
                    xHL7Comment c = new xHL7Comment(hl7)
                    {
                        f02_CommentSource = astmC.f03_CommentSource,
                        f03_CommentText = astmC.f04c2_CommentText
                    };
                    hl7pat.NTE.Add(c);
                }

                // visit information, any orders need to match on this info, used to distinguish
                // between multiple visits for the same patient.
                var visit = new xHL7Visit(hl7)
                {
                    f07_AttendingDoc = new xHL7PhysicianInfo(hl7)
                    {
                        c01_ID = astmPt.f14_Physicians[0].c01_ID,
                        c02_LastName = astmPt.f14_Physicians[0].c02_LastName,
                        c03_FirstName = astmPt.f14_Physicians[0].c03_FirstName,
                        c04_Initial = astmPt.f14_Physicians[0].c04_Initial,
                        c05_Suffix = astmPt.f14_Physicians[0].c05_Suffix
                    }
                };
                // One PV1 per patient, built solely from the first entry of f14_Physicians.
                hl7pat.PV1 = visit;



               // lastSeg is created once per patient. Every order of that patient therefore
               // becomes an OBR under a single ORC, whose filler order number and transaction time
               // come from the first order only.
               xHL7CommonOrderSegment lastSeg = null;
                // Both counters are per patient. OBR numbers run 1, 2, 3 across the patient's
                // orders. OBX numbers keep counting across all results of all orders instead of
                // restarting for each OBR: two orders with two results each give OBX 1, 2 and then
                // 3, 4.
                int obr = 1;
                int obx = 1;
                foreach (var astmOrder in astmPt.Orders)
                {
                    //  Common order segment
                    if (lastSeg == null)
                    {
                        lastSeg = new xHL7CommonOrderSegment(hl7)
                        {
                            f03_FillerOrderNumber = astmOrder.f03_SpecimenIds[0],
                            f09_TransactionDateTime = astmOrder.f23_ResultsReportTimestamp
                        };
                        hl7pat.ORC.Add(lastSeg);
                    }

                    // OBR
                    var hl7Obr = new xHL7ObservationRequest(hl7)
                    {
                        f01_SequenceNr = obr++,
                        f03_FillerOrderNumber = astmOrder.f03_SpecimenIds[0],
                        f04_TestId = new xHL7TestInfo(hl7)
                        {
                            c01_TestId = astmOrder.f05_TestIds[0].c01_TestId,
                            c02_TestName = astmOrder.f05_TestIds[0].c02_TestName,
                            c03_CodingSystem = "L"
                        },
                        f06_RequestedTimeStamp = astmOrder.f23_ResultsReportTimestamp,
                        f07_CollectedTimeStamp = astmOrder.f23_ResultsReportTimestamp,    // This MUST equal the time stamp from OLD
                        f25_ResultStatus = "F"                                          // F = final, final only coming from an analyzer
                    };
                    // Each OBR keeps its own specimen id as filler order number, while hanging
                    // under the patient's one ORC.
                    lastSeg.OBR.Add(hl7Obr);

                    // The reference range becomes text, so Lo "3.5" and Hi "5.0" give "3.5 to
                    // 5.0". Units go only into the text component. The performing tech is stored
                    // as the observer's ID.
                    foreach (var astmR in astmOrder.Results)
                    {
                        // OBX
                        var hl7Obx = new xHL7Result(hl7)
                        {
                            f01_SequenceNr = obx++,
                            f03_TestIds = new xHL7TestInfo(hl7)
                            {
                                c01_TestId = astmR.f03_TestIds[0].c01_TestId,
                                c02_TestName = astmR.f03_TestIds[0].c02_TestName,
                                c03_CodingSystem = "L"
                            },
                            f05_ResultValues = astmR.f04_ResulValues[0],
                            f06_Units = new xHL7UnitsInfo(hl7) { c02_Text = astmR.f05_Units },
                            f07_ReferenceRanges = astmR.f06_ReferenceRanges[0].c01_Lo + " to " + astmR.f06_ReferenceRanges[0].c01_Hi,
                            f11_ResultStatus = astmR.f09_ResultStatus,
                            f14_ObservationTimestamp = astmR.f13_CompletedTimestamp,
                            f16_ObserverId = new xHL7PhysicianInfo(hl7) { c01_ID = astmR.f11_PerformingTech }
                        };
                        hl7Obr.OBX.Add(hl7Obx);

                        // Result comments attach to their OBX, while the comments copied earlier
                        // attach to the patient.
                        foreach (var astmC in astmR.Comments)
                        {
                            xHL7Comment c = new xHL7Comment(hl7)
                            {
                                f02_CommentSource = astmC.f03_CommentSource,
                                f03_CommentText = astmC.f04c2_CommentText
                            };
                            hl7Obx.NTE.Add(c);
                        }
                    }


                } // orders


            } // patients

            // A message with no patients yields a storage holding only the header.
            return hl7;
        }

    } // class
}
