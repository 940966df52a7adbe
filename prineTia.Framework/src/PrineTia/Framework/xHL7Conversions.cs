/*
 * Converts laboratory messages between the ASTM and HL7 record trees held by xAstmStorage and
 * xHL7Storage. HL7ToAstm walks header, patients, ORC, OBR and OBX, and builds an ASTM header with
 * patients, orders and results. AstmToHl7 goes the other way: it takes delimiters and header
 * values from m_params and maps test codes through xAstmUtil. xwmToHL7 picks a HandleWireMessage
 * overload from the runtime type of the wire message. The ADT, billing and results overloads parse
 * an HL7 or text blob directly, or parse an ASTM blob and pass it to AstmToHl7. Every record
 * object is built with the storage it belongs to, which supplies its delimiters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace prineTia.Framework
{
    // bi direction conversions between xAstm and xHL7. 
    // ADT / HL7
    public class xHL7Conversions
    {
       
        /// <summary>
        /// Builds a fresh ASTM storage from the parsed HL7 header and its patients, and only reads
        /// the input storage. Every OBR under any ORC of a patient becomes one ASTM order on that
        /// patient, and every OBX under that OBR becomes one result of the order. The ORC level
        /// itself leaves nothing in the output, and OBR segments are reached only through ORC
        /// segments.
        /// </summary>
        public xAstmStorage HL7ToAstm(xHL7Storage Storage, xParamDictionary m_params, xModule module)
        {
            // These ASTM delimiters are fixed and do not follow the delimiters of the HL7 input.
            // The repeat delimiter is a backslash and the escape delimiter an ampersand.
            var astmStorage = new xAstmStorage
            {
                FieldDelimiter = '|',
                ComponentDelimiter = '^',
                RepeatDelimiter = '\\',
                EscapeDelimiter = '&'
            };

            try
            {
                var astmHeader = new xAstmHeader(astmStorage);
                // Only the namespace part of the sending application becomes the sender id; its
                // universal id and type are dropped. The version string is fixed. The HL7
                // timestamp becomes a local-time DateTime through LocalDateTime.
                astmHeader.f05_SenderId.Add(Storage.Header.f03_SendingApplication.NameSpaceID);
                astmHeader.f12_ProcessingID = Storage.Header.f11_ProcessingId;
                astmHeader.f13_Version = "E1398";
                astmHeader.f14_Timestamp = Storage.Header.f07_Timestamp.LocalDateTime;
                astmStorage.Header = astmHeader;

                // foreach patient in storage, create and add to astm
                foreach (var hl5Patient in Storage.Header.Patients)
                {

                    // The external patient id maps to the practice id and the internal id to the
                    // lab id. Of the mother's maiden name only the last-name component is kept,
                    // and the date of birth becomes local time.
                    var astmPatient = new xAstmPatient(astmStorage)
                    {
                        f02_SequenceNr = hl5Patient.f01_SequenceNr,
                        f03_PracticeId = hl5Patient.f02_PatientIdExternal,
                        f04_LabId = hl5Patient.f03_PatientIdInternal,
                        f05_SSN = hl5Patient.f19_SSN,
                        f06_Patient = new xAstmPatientInfo(astmStorage)
                        {
                            c01_LastName = hl5Patient.f05_Patient.c01_LastName,
                            c02_FirstName = hl5Patient.f05_Patient.c02_FirstName,
                            c03_Initial = hl5Patient.f05_Patient.c03_Initial,
                            c04_Suffix = hl5Patient.f05_Patient.c04_Suffix
                        },
                        f07_MothersMaidenName = hl5Patient.f06_MothersMaiden.c01_LastName,
                        f08_DOB = hl5Patient.f07_DOB.LocalDateTime,
                        f09_Sex = hl5Patient.f08_sex,
                    };
                    astmStorage.Header.Patients.Add(astmPatient);

                    // for now just do OBR (from OBR) iterate through result and return it as a single order.
                    foreach (var orc in hl5Patient.ORC)
                    {
                        foreach (var obr in orc.OBR)
                        {
                            var astmOrder = new xAstmOrder(astmStorage);
                            astmOrder.f02_SequenceNr = obr.f01_SequenceNr;
                            // The specimen id list is replaced by a one-element list holding the
                            // OBR placer order number.
                            astmOrder.f03_SpecimenIds = new List<string>() { obr.f02_PlacerOrderNumber };
                            // The test code goes to component four of the ASTM test info and the
                            // name to component two. The other components keep their defaults.
                            astmOrder.f05_TestIds.Add(new xAstmTestInfo(astmStorage) { c04_TestCode = obr.f04_TestId.c01_TestId, c02_TestName = obr.f04_TestId.c02_TestName });
                            // The OBR priority becomes the single priority entry of the order.
                            astmOrder.f06_Priorities.Add(obr.f27_Priority);
                            astmOrder.f12_ActionCode = "N"; // new
                            astmOrder.f16_SpecimenDescriptor = new xAstmSpecimenInfo(astmStorage) { c01_SpecimenType = obr.f15_SpecimenSource };
                            astmOrder.f17_OrderingPhysician.Add(new xAstmPhysicianInfo(astmStorage)
                            {
                                c01_ID = obr.f16_OrderingProvider.c01_ID,
                                c02_LastName = obr.f16_OrderingProvider.c02_LastName,
                                c03_FirstName = obr.f16_OrderingProvider.c03_FirstName,
                                c04_Initial = obr.f16_OrderingProvider.c04_Initial,
                                c05_Suffix = obr.f16_OrderingProvider.c05_Suffix,
                                c06_Title = obr.f16_OrderingProvider.c06_prefix
                            });
                            // The ASTM results-report timestamp is filled from the OBR collected
                            // timestamp, converted to local time. Together with action code N
                            // above and record type F below, these values are set the same way for
                            // every order.
                            astmOrder.f23_ResultsReportTimestamp = obr.f07_CollectedTimeStamp.LocalDateTime;
                            astmOrder.f26_RecordType = "F";

                            astmPatient.Orders.Add(astmOrder);

                            // Each OBX child of this OBR becomes one ASTM result appended to this
                            // order.
                            foreach (var obx in obr.OBX)
                            {
                                var astmResult = new xAstmResult(astmStorage);
                                astmResult.f02_SequenceNr = obx.f01_SequenceNr;
                                astmResult.f03_TestIds.Add(new xAstmTestInfo(astmStorage) { c04_TestCode = obx.f03_TestIds.c01_TestId, c02_TestName = obx.f03_TestIds.c02_TestName });
                                // The whole OBX value goes in as one result-value entry. Of the
                                // units, only the identifier component is kept.
                                astmResult.f04_ResulValues.Add(obx.f05_ResultValues);
                                astmResult.f05_Units = obx.f06_Units.c01_Identifier;

                                // The range is split at every hyphen. '3.5-5.0' gives Lo '3.5' and
                                // Hi '5.0', and '10' gives Lo '10' and an empty Hi. Parts past the
                                // second are dropped, so '-1-2' gives Lo '' and Hi '1'. The
                                // description is always set to '-'.
                                var refRange = obx.f07_ReferenceRanges.Split('-');
                                astmResult.f06_ReferenceRanges.Add(new xAstmRefRange(astmStorage) { c01_Lo = refRange[0], c01_Hi = refRange.Length > 1 ? refRange[1] : string.Empty, c02_Description = "-" });

                                // Abnormal flags are added one by one to the result's own list.
                                foreach (var abnormal in obx.f08_ResultAbnormal)
                                {
                                    astmResult.f07_ResultAbnormal.Add(abnormal);
                                }
                                astmResult.f09_ResultStatus = obx.f11_ResultStatus;
                                // Both the started and the completed timestamps take the single
                                // OBX observation time, converted to local time.
                                astmResult.f12_StartedTimestamp = obx.f14_ObservationTimestamp.LocalDateTime;
                                astmResult.f13_CompletedTimestamp = obx.f14_ObservationTimestamp.LocalDateTime;
                                // The performing tech is only the first component of the observer
                                // id.
                                astmResult.f11_PerformingTech = obx.f16_ObserverId.c01_ID;
                                astmOrder.Results.Add(astmResult);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception raised while mapping is rethrown as a plain Exception carrying
                // only the message. The original exception type and stack trace are not passed on.
                throw new Exception(ex.Message);
            }

            return astmStorage;
        }

        /// <summary>
        /// Builds a new HL7 result message from a parsed ASTM storage. Delimiters and header ids
        /// come from m_params, falling back to defaults. Each ASTM patient becomes a patient with
        /// NTE comments and one PV1 visit, and each order becomes an OBR, optionally grouped under
        /// ORC segments by the send_orc parameter. Each result becomes an OBX with its own NTE
        /// comments. Test and result codes are translated through xAstmUtil, keyed by
        /// module_.module_name.
        /// </summary>
        public xHL7Storage AstmToHl7(xAstmStorage astmStorage, xParamDictionary m_params, xModule module_)
        {
            var storage = new xHL7Storage();

            // encoding: '|^~\&'
            var encoding = m_params.ParamString("encoding", "|^~\\&").ToCharArray();
            // The encoding string is read by position: index 0 field, 1 component, 2 repeat, 3
            // escape, 4 subcomponent. The default gives '|', '^', '~', '\' and '&'. A string
            // shorter than five characters makes this indexing throw IndexOutOfRangeException, and
            // characters past the fifth are ignored.
            storage.FieldDelimiter = encoding[0];
            storage.ComponentDelimiter = encoding[1];
            storage.RepeatDelimiter = encoding[2];
            storage.EscapeDelimiter = encoding[3];
            storage.SubComponentDelimiter = encoding[4];

            // Header defaults are sending application 'prineTia', sending facility 'Lab', empty
            // receiving application and facility, and processing id 'T'. The message type and the
            // 'AL' accept-ack type are fixed. The control id is a new GUID in 'D' format (hex
            // digits with hyphens), so it differs on every call.
            var header = new xHL7Header(storage)
            {
                f03_SendingApplication = new xHL7DH(storage) { NameSpaceID = m_params.ParamString("sending_app", "prineTia") },
                f04_SendingFacility = new xHL7DH(storage) { NameSpaceID = m_params.ParamString("sending_facility", "Lab") },
                f05_ReceivingApplication = new xHL7DH(storage) { NameSpaceID = m_params.ParamString("receiving_application", "") },
                f06_ReceivingFacility = new xHL7DH(storage) { NameSpaceID = m_params.ParamString("receiving_facility", "") },
                f07_Timestamp = astmStorage.Header.f14_Timestamp.ToDateTimeOffset(),
                f09_MessageType = "ORU^R01",
                f10_MessageControlId = Guid.NewGuid().ToString("D"),
                f15_AcceptAckType = "AL",
                f11_ProcessingId = m_params.ParamString("processingid", "T"),
            };

            storage.Header = header;

            // foreach patient in storage, create and add to hl5
            foreach (var astmPatient in astmStorage.Header.Patients)
            {
                // The mother's maiden name fills only the last-name component. The date of birth
                // uses the built-in DateTime to DateTimeOffset conversion, which applies the local
                // offset unless the DateTime kind is Utc.
                var hl5Patient = new xHL7Patient(storage)
                {
                    f02_PatientIdExternal = astmPatient.f03_PracticeId,
                    f03_PatientIdInternal = astmPatient.f04_LabId,
                    f05_Patient = new xHL7PatientInfo(storage)
                    {
                        c01_LastName = astmPatient.f06_Patient.c01_LastName,
                        c02_FirstName = astmPatient.f06_Patient.c02_FirstName,
                        c03_Initial = astmPatient.f06_Patient.c03_Initial,
                        c04_Suffix = astmPatient.f06_Patient.c04_Suffix
                    },
                    f06_MothersMaiden = new xHL7PatientInfo(storage)
                    {
                        c01_LastName = astmPatient.f07_MothersMaidenName,
                    },
                    f07_DOB = (DateTimeOffset)astmPatient.f08_DOB,
                    f08_sex = astmPatient.f09_Sex,
                };

                storage.Header.Patients.Add(hl5Patient);

                // comments
                foreach (var comment in astmPatient.Comments)
                {
                    var hl5Comment = new xHL7Comment(storage)
                    {
                        f02_CommentSource = comment.f03_CommentSource,
                        f03_CommentText = comment.f04c2_CommentText,
                    };
                    hl5Patient.NTE.Add(hl5Comment);
                }

                // visit
                var hl5Visit = new xHL7Visit(storage);

                // Physicians are assigned by position: 0 attending, 1 referring, 2 consulting, 3
                // admitting. For example, three entries fill attending, referring and consulting.
                // A count of zero or above four matches no case, so no physician is set on the
                // visit.
                switch (astmPatient.f14_Physicians.Count)
                {
                    case 1:
                        hl5Visit.f07_AttendingDoc = new xHL7PhysicianInfo(storage)
                        {
                            c01_ID = astmPatient.f14_Physicians[0].c01_ID,
                            c02_LastName = astmPatient.f14_Physicians[0].c02_LastName,
                            c03_FirstName = astmPatient.f14_Physicians[0].c03_FirstName,
                            c04_Initial = astmPatient.f14_Physicians[0].c04_Initial,
                            c05_Suffix = astmPatient.f14_Physicians[0].c05_Suffix
                        };
                        break;
                    case 2:
                        hl5Visit.f07_AttendingDoc = new xHL7PhysicianInfo(storage)
                        {
                            c01_ID = astmPatient.f14_Physicians[0].c01_ID,
                            c02_LastName = astmPatient.f14_Physicians[0].c02_LastName,
                            c03_FirstName = astmPatient.f14_Physicians[0].c03_FirstName,
                            c04_Initial = astmPatient.f14_Physicians[0].c04_Initial,
                            c05_Suffix = astmPatient.f14_Physicians[0].c05_Suffix
                        };
                        hl5Visit.f08_ReferringDoc = new xHL7PhysicianInfo(storage)
                        {
                            c01_ID = astmPatient.f14_Physicians[1].c01_ID,
                            c02_LastName = astmPatient.f14_Physicians[1].c02_LastName,
                            c03_FirstName = astmPatient.f14_Physicians[1].c03_FirstName,
                            c04_Initial = astmPatient.f14_Physicians[1].c04_Initial,
                            c05_Suffix = astmPatient.f14_Physicians[1].c05_Suffix
                        };
                        break;
                    case 3:
                        hl5Visit.f07_AttendingDoc = new xHL7PhysicianInfo(storage)
                        {
                            c01_ID = astmPatient.f14_Physicians[0].c01_ID,
                            c02_LastName = astmPatient.f14_Physicians[0].c02_LastName,
                            c03_FirstName = astmPatient.f14_Physicians[0].c03_FirstName,
                            c04_Initial = astmPatient.f14_Physicians[0].c04_Initial,
                            c05_Suffix = astmPatient.f14_Physicians[0].c05_Suffix
                        };
                        hl5Visit.f08_ReferringDoc = new xHL7PhysicianInfo(storage)
                        {
                            c01_ID = astmPatient.f14_Physicians[1].c01_ID,
                            c02_LastName = astmPatient.f14_Physicians[1].c02_LastName,
                            c03_FirstName = astmPatient.f14_Physicians[1].c03_FirstName,
                            c04_Initial = astmPatient.f14_Physicians[1].c04_Initial,
                            c05_Suffix = astmPatient.f14_Physicians[1].c05_Suffix
                        };
                        hl5Visit.f09_ConsultingDoc = new xHL7PhysicianInfo(storage)
                        {
                            c01_ID = astmPatient.f14_Physicians[2].c01_ID,
                            c02_LastName = astmPatient.f14_Physicians[2].c02_LastName,
                            c03_FirstName = astmPatient.f14_Physicians[2].c03_FirstName,
                            c04_Initial = astmPatient.f14_Physicians[2].c04_Initial,
                            c05_Suffix = astmPatient.f14_Physicians[2].c05_Suffix
                        };
                        break;
                    case 4:
                        hl5Visit.f07_AttendingDoc = new xHL7PhysicianInfo(storage)
                        {
                            c01_ID = astmPatient.f14_Physicians[0].c01_ID,
                            c02_LastName = astmPatient.f14_Physicians[0].c02_LastName,
                            c03_FirstName = astmPatient.f14_Physicians[0].c03_FirstName,
                            c04_Initial = astmPatient.f14_Physicians[0].c04_Initial,
                            c05_Suffix = astmPatient.f14_Physicians[0].c05_Suffix
                        };
                        hl5Visit.f08_ReferringDoc = new xHL7PhysicianInfo(storage)
                        {
                            c01_ID = astmPatient.f14_Physicians[1].c01_ID,
                            c02_LastName = astmPatient.f14_Physicians[1].c02_LastName,
                            c03_FirstName = astmPatient.f14_Physicians[1].c03_FirstName,
                            c04_Initial = astmPatient.f14_Physicians[1].c04_Initial,
                            c05_Suffix = astmPatient.f14_Physicians[1].c05_Suffix
                        };
                        hl5Visit.f09_ConsultingDoc = new xHL7PhysicianInfo(storage)
                        {
                            c01_ID = astmPatient.f14_Physicians[2].c01_ID,
                            c02_LastName = astmPatient.f14_Physicians[2].c02_LastName,
                            c03_FirstName = astmPatient.f14_Physicians[2].c03_FirstName,
                            c04_Initial = astmPatient.f14_Physicians[2].c04_Initial,
                            c05_Suffix = astmPatient.f14_Physicians[2].c05_Suffix
                        };
                        hl5Visit.f17_AdmittingDoc = new xHL7PhysicianInfo(storage)
                        {
                            c01_ID = astmPatient.f14_Physicians[3].c01_ID,
                            c02_LastName = astmPatient.f14_Physicians[3].c02_LastName,
                            c03_FirstName = astmPatient.f14_Physicians[3].c03_FirstName,
                            c04_Initial = astmPatient.f14_Physicians[3].c04_Initial,
                            c05_Suffix = astmPatient.f14_Physicians[3].c05_Suffix
                        };
                        break;
                }
               
                // The visit id is copied, and the PV1 is attached whether or not any physician was
                // set.
                hl5Visit.f19_VisitId = astmPatient.f15_VisitId;

                hl5Patient.PV1 = hl5Visit;

                // The ORC grouping state and both sequence counters restart for each patient. The
                // OBX counter runs across all orders of the patient rather than restarting per
                // OBR. For example, two orders with two and three results give OBR numbers 1 and 2
                // and OBX numbers 1 through 5.
                var currentOrcSegment = (xHL7CommonOrderSegment)null;
                var orderRecordSequence = 1;
                var resultRecordSequence = 1;
                foreach (var order in astmPatient.Orders)
                {
                    // send_orc is read and upper-cased for every order, so 'one' and 'ONE' match
                    // alike. NONE and any unknown value add no ORC and leave currentOrcSegment
                    // null, so the OBR goes straight onto the patient. ONE builds a single ORC
                    // from the first order and puts every later OBR under it. ALL builds a new ORC
                    // for each order.
                    switch (m_params.ParamString("send_orc", "one").ToUpper())
                    {
                        case "NONE":

                            break;
                        case "ONE":
                            if (currentOrcSegment == null)
                            {
                                // Both specimen id lists must hold at least one entry, or the [0]
                                // index throws. In ONE mode the shared ORC takes its placer and
                                // filler numbers from the first order only.
                                currentOrcSegment = new xHL7CommonOrderSegment(storage)
                                {
                                    f02_PlacerOrderNumber = order.f03_SpecimenIds[0],
                                    f03_FillerOrderNumber = order.f04_InstumentSpecimenIds[0],
                                    f09_TransactionDateTime = order.f23_ResultsReportTimestamp.ToDateTimeOffset(),
                                };
                                // The ORC provider is built only when the order has a physician.
                                // It is overwritten further down by the OBR's provider in any
                                // case.
                                if (order.f17_OrderingPhysician.Count > 0) { currentOrcSegment.f12_OrderingProvider = new xHL7PhysicianInfo(storage) {
                                    c01_ID = order.f17_OrderingPhysician[0].c01_ID,
                                    c02_LastName = order.f17_OrderingPhysician[0].c02_LastName,
                                    c03_FirstName = order.f17_OrderingPhysician[0].c03_FirstName,
                                    c04_Initial = order.f17_OrderingPhysician[0].c04_Initial,
                                    c05_Suffix = order.f17_OrderingPhysician[0].c05_Suffix,
                                }; }
                                hl5Patient.ORC.Add(currentOrcSegment);
                            }
                            break;
                        case "ALL":
                            // In ALL mode the ORC starts without a provider and receives this
                            // order's OBR provider below.
                            currentOrcSegment = new xHL7CommonOrderSegment(storage)
                            {
                                f02_PlacerOrderNumber = order.f03_SpecimenIds[0],
                                f03_FillerOrderNumber = order.f04_InstumentSpecimenIds[0],
                                f09_TransactionDateTime = order.f23_ResultsReportTimestamp.ToDateTimeOffset(),
                            };
                            hl5Patient.ORC.Add(currentOrcSegment);
                            break;
                    }
                   
                    // The first test id is mapped through the module name. The mapped destination
                    // code and description, not the ASTM values, go into the OBR with coding
                    // system 'L'. An order with no test ids makes the [0] index throw.
                    var map = xAstmUtil.mapTest(module_.module_name, order.f05_TestIds[0]);
                    // All OBR timestamps come from the one results-report timestamp. The collected
                    // time uses the built-in cast, while the others use ToDateTimeOffset.
                    var hl5Obr = new xHL7ObservationRequest(storage)
                    {
                        f01_SequenceNr = orderRecordSequence++,
                        f02_PlacerOrderNumber = order.f03_SpecimenIds[0],
                        f03_FillerOrderNumber = order.f04_InstumentSpecimenIds[0],
                        f04_TestId = new xHL7TestInfo(storage)
                        {
                            c01_TestId = map.dst_code,
                            c02_TestName = map.dst_description,
                            c03_CodingSystem = "L"
                        },
                        f06_RequestedTimeStamp = order.f23_ResultsReportTimestamp.ToDateTimeOffset(),
                        f07_CollectedTimeStamp = (DateTimeOffset)order.f23_ResultsReportTimestamp,
                        f22_ResultsReported = order.f23_ResultsReportTimestamp.ToDateTimeOffset(),
                        f25_ResultStatus = "F",
                    };

                    // The OBR ordering provider comes from the first ordering physician, and only
                    // when at least one exists.
                    if (order.f17_OrderingPhysician.Count > 0) { hl5Obr.f16_OrderingProvider = new xHL7PhysicianInfo(storage)
                    {
                        c01_ID = order.f17_OrderingPhysician[0].c01_ID,
                        c02_LastName = order.f17_OrderingPhysician[0].c02_LastName,
                        c03_FirstName = order.f17_OrderingPhysician[0].c03_FirstName,
                        c04_Initial = order.f17_OrderingPhysician[0].c04_Initial,
                        c05_Suffix = order.f17_OrderingPhysician[0].c05_Suffix,
                    }; }

                    // When an ORC is present, its provider is overwritten by this OBR's provider,
                    // so in ONE mode the shared ORC ends with the provider of the last order.
                    // Without an ORC the OBR hangs directly on the patient.
                    if(currentOrcSegment != null)
                    {
                        currentOrcSegment.f12_OrderingProvider = hl5Obr.f16_OrderingProvider;
                        currentOrcSegment.OBR.Add(hl5Obr);
                    } else
                    {
                        hl5Patient.OBR.Add(hl5Obr);
                    }

                    foreach (var result in order.Results)
                    {
                        string refRange = string.Empty;
                        // map is reused here and replaced by the result mapping of the result's
                        // first test id, which must exist.
                        map = xAstmUtil.mapResult(module_.module_name, result.f03_TestIds[0]);
                        
                        // Only the first reference range is used, written as Lo, then ' to ', then
                        // Hi. For example, Lo '3.5' and Hi '5.0' give '3.5 to 5.0'. With no ranges
                        // the field stays empty.
                        if(result.f06_ReferenceRanges.Count > 0)
                        {
                            refRange = result.f06_ReferenceRanges[0].c01_Lo + " to " + result.f06_ReferenceRanges[0].c01_Hi;
                        }

                        // Only the first result value is written, and the units text goes into
                        // component two of the units. The observation time is the completed
                        // timestamp. The observer id carries just the performing tech in its first
                        // component.
                        var hl5Obx = new xHL7Result(storage)
                        {
                            f01_SequenceNr = resultRecordSequence++,
                            f03_TestIds = new xHL7TestInfo(storage)
                            {
                                c01_TestId = map.dst_code,
                                c02_TestName = map.dst_description,
                                c03_CodingSystem = "L"
                            },
                            f05_ResultValues = result.f04_ResulValues[0],
                            f06_Units = new xHL7UnitsInfo(storage)
                            {
                                c02_Text = result.f05_Units
                            },
                            f07_ReferenceRanges = refRange,
                            f11_ResultStatus = result.f09_ResultStatus,
                            f14_ObservationTimestamp = result.f13_CompletedTimestamp.ToDateTimeOffset(),
                            f16_ObserverId = new xHL7PhysicianInfo(storage) { c01_ID = result.f11_PerformingTech}
                        };
                       
                        hl5Obx.f08_ResultAbnormal = result.f07_ResultAbnormal;
                        hl5Obr.OBX.Add(hl5Obx);
                       
                        // Result-level comments become NTE segments under this OBX, built the same
                        // way as patient comments.
                        foreach (var comment in result.Comments)
                        {
                            var hl5Comment = new xHL7Comment(storage)
                            {
                                f02_CommentSource = comment.f03_CommentSource,
                                f03_CommentText = comment.f04c2_CommentText,
                            };
                            hl5Obx.NTE.Add(hl5Comment);
                        }
                    }
                }
            }
                        
            return storage;
        }

        /// <summary>
        /// The dynamic cast moves overload resolution to run time, based on the actual type of xm_,
        /// so each wire message type reaches its own HandleWireMessage overload. If no overload is
        /// applicable to the runtime type and the four arguments, the call fails with a runtime
        /// binder exception.
        /// </summary>
        public xHL7Storage xwmToHL7(xWireMessageBase xm_, xParamDictionary m_params, xModule m_module, String datetimeFormat_ = "yyyyMMddHHmmss")
        {
            return HandleWireMessage((dynamic)xm_, m_params, m_module, datetimeFormat_);
        }

        #region xwmADT

        /// <summary>
        /// Turns an ADT wire message into HL7 storage according to its blob type. An HL7 blob is
        /// parsed directly, an ASTM blob is parsed and converted through AstmToHl7, and a text blob
        /// is encoded to bytes and parsed. A failed parse or an unknown blob type throws, so a
        /// returned storage is always a successfully parsed one.
        /// </summary>
        xHL7Storage HandleWireMessage(xwmADT xwm, xParamDictionary m_params, xModule m_module, String datetimeFormat_ = "yyyyMMddHHmmss")
        {
            xHL7Storage storage = null;

            switch (xwm.BlobType)
            {
                case kvKey.HL7:
                    storage = new xHL7Storage();
                    storage.DateTimeFormat = datetimeFormat_;
                    // DateTimeFormat is set before parsing, and only this branch sets it.
                    // Deserialize's bool result decides between returning the storage and
                    // throwing.
                    if (storage.Deserialize(new PacketBuffer(xwm.BinaryBlob, false), true)) return storage;
                    else throw new Exception("Could not Deserialize xwmResults");
                                    
                case kvKey.ASTM:

                    var astmStorage = new xAstmStorage();

                    // datetimeFormat_ plays no part in this branch. m_params and m_module go on to
                    // AstmToHl7, which reads the encoding, header ids, send_orc and module name
                    // from them.
                    if (astmStorage.Deserialize(new PacketBuffer(xwm.BinaryBlob, false), true))
                    {
                        var conversion = new xHL7Conversions();
                        return conversion.AstmToHl7(astmStorage, m_params , m_module);
                    }
                    else throw new Exception("Could not Deserialize xwmResults");

                case kvKey.Text:
                    storage = new xHL7Storage();
                    // The string blob is turned into bytes with PacketEncoding before parsing, and
                    // DateTimeFormat is left as the new storage has it.
                    var packet = new PacketBuffer(PacketEncoding.GetBytes(xwm.StringBlob), false);
                    if (storage.Deserialize(packet, true)) return storage;
                    else throw new Exception("Could not Deserialize xwmResults");

                default:
                    throw new Exception("Unrecognized Blob Type ");
            }
        }
        #endregion xwmADT
        #region BILLING

        /// <summary>
        /// Handles a billing wire message with the same three blob-type branches as the ADT
        /// overload.
        /// </summary>
        xHL7Storage HandleWireMessage(xwmBilling xwm, xParamDictionary m_params, xModule m_module, String datetimeFormat_ = "yyyyMMddHHmmss")
        {
            xHL7Storage storage = null;

            switch (xwm.BlobType)
            {
                case kvKey.HL7:
                    storage = new xHL7Storage();
                    storage.DateTimeFormat = datetimeFormat_;
                    if (storage.Deserialize(new PacketBuffer(xwm.BinaryBlob, false), true)) return storage;
                    else throw new Exception("Could not Deserialize xwmResults");

                case kvKey.ASTM:

                     var astmStorage = new xAstmStorage();

                    if (astmStorage.Deserialize(new PacketBuffer(xwm.BinaryBlob, false), true))
                    {
                        var conversion = new xHL7Conversions();
                        return conversion.AstmToHl7(astmStorage, m_params , m_module);
                    }
                    else throw new Exception("Could not Deserialize xwmResults");

                case kvKey.Text:
                    storage = new xHL7Storage();
                    var packet = new PacketBuffer(PacketEncoding.GetBytes(xwm.StringBlob), false);
                    if (storage.Deserialize(packet, true)) return storage;
                    else throw new Exception("Could not Deserialize xwmResults");

                default:
                    throw new Exception("Unrecognized Blob Type ");
            }
        }
        #endregion BILLING

        #region xwmResults
        /// <summary>
        /// Handles a results wire message with the same three blob-type branches as the ADT
        /// overload.
        /// </summary>
        xHL7Storage HandleWireMessage(xwmResults xwm, xParamDictionary m_params, xModule m_module, String datetimeFormat_ = "yyyyMMddHHmmss")
        {
            xHL7Storage storage = null;

            switch (xwm.BlobType)
            {
                case kvKey.HL7:
                    storage = new xHL7Storage();
                    storage.DateTimeFormat = datetimeFormat_;
                    if (storage.Deserialize(new PacketBuffer(xwm.BinaryBlob, false), true)) return storage;
                    else throw new Exception("Could not Deserialize xwmResults");

                case kvKey.ASTM:

                    var astmStorage = new xAstmStorage();

                    if (astmStorage.Deserialize(new PacketBuffer(xwm.BinaryBlob, false), true))
                    {
                        var conversion = new xHL7Conversions();
                        return conversion.AstmToHl7(astmStorage, m_params , m_module);
                    }
                    else throw new Exception("Could not Deserialize xwmResults");

                case kvKey.Text:
                    storage = new xHL7Storage();
                    var packet = new PacketBuffer(PacketEncoding.GetBytes(xwm.StringBlob), false);
                    if (storage.Deserialize(packet, true)) return storage;
                    else throw new Exception("Could not Deserialize xwmResults");

                default:
                    throw new Exception("Unrecognized Blob Type ");
            }
        }
        #endregion xwmResults

        #region xwmOrder
        xHL7Storage HandleWireMessage(xwmOrder xwm, xParamDictionary m_params, xModule m_module)
        {
            // Order wire messages are not converted; this overload only throws.
            throw new Exception("xwmOrder not supported");
        }
        #endregion xwmOrder

        #region xwmLogin
        xHL7Storage HandleWireMessage(xwmLogin xwm, xParamDictionary m_params, xModule m_module)
        {
            // Login wire messages are not converted; this overload only throws.
            throw new Exception("xwmLogin not supported");
        }
        #endregion xwmLogin

        #region xwmDeviceInfo
        xHL7Storage HandleWireMessage(xwmDeviceInfo xwm, xParamDictionary m_params, xModule m_module)
        {
            // Device-info wire messages are not converted; this overload only throws.
            throw new Exception("xwmDeviceInfo not supported");
        }
        #endregion xwmDeviceInfo

        #region xwmStatus
        xHL7Storage HandleWireMessage(xwmStatus xwm, xParamDictionary m_params, xModule m_module)
        {
            // Status wire messages are not converted; this overload only throws.
            throw new Exception("xwmStatus not supported");
        }
        #endregion xwmStatus

        #region xwmStatusReport
        xHL7Storage HandleWireMessage(xwmStatusReport xwm, xParamDictionary m_params, xModule m_module)
        {
            // Status-report wire messages are not converted; this overload only throws.
            throw new Exception("xwmStatusReport not supported");
        }
        #endregion xwmStatusReport
    }
}
