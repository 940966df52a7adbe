/*
 * OBR segment (observation request): order numbers, test, times, specimen source, ordering
 * provider, status and priority; it writes its comments (NTE) and results (OBX) after itself.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework {

    /// <summary>
    /// One OBR segment together with the comments and results that belong to it. Serialize writes
    /// the whole group; Deserialize reads only the OBR fields, and the patient reader attaches the
    /// NTE and OBX segments that follow.
    /// </summary>
    public class xHL7ObservationRequest : xHL7RecordBase {
        public const string id = "OBR";
        /// <summary>
        /// The set id defaults to 1. Deserialize also falls back to 1 when field 1 is not an
        /// integer.
        /// </summary>
        public int f01_SequenceNr = 1;
        public string f02_PlacerOrderNumber = string.Empty;
        public string f03_FillerOrderNumber = string.Empty;
        public xHL7TestInfo f04_TestId;
        /// <summary>
        /// The three timestamps keep the default DateTimeOffset value until their fields are
        /// parsed.
        /// </summary>
        public DateTimeOffset f06_RequestedTimeStamp = new DateTimeOffset();
        public DateTimeOffset f07_CollectedTimeStamp = new DateTimeOffset();
        public string f15_SpecimenSource = string.Empty;
        public xHL7PhysicianInfo f16_OrderingProvider;
        public string f19_Fasting = string.Empty;
        public string f20_Filler1 = string.Empty;
        public DateTimeOffset f22_ResultsReported = new DateTimeOffset();
        public string f24_DiagnosticServiceId = string.Empty;
        public string f25_ResultStatus = string.Empty;
        public string f27_Priority = string.Empty;

        /// <summary>
        /// Comments that follow the OBR before its first OBX.
        /// </summary>
        public List<xHL7Comment> NTE = new List<xHL7Comment>();
        /// <summary>
        /// Results in the order they were read. The patient reader attaches any NTE that follows an
        /// OBX to that result, not to this request.
        /// </summary>
        public List<xHL7Result> OBX = new List<xHL7Result>();

        public xHL7ObservationRequest(xHL7Storage storage_) : base(storage_) {
            f04_TestId = new xHL7TestInfo(storage_);
            f16_OrderingProvider = new xHL7PhysicianInfo(storage_);
        }

        public PacketBuffer Serialize(PacketBuffer pb_) {
            // Slot i holds HL7 field i+1. Every slot starts empty so that unset positions keep
            // their place in the segment; for example, f15_SpecimenSource goes into fields[14] and
            // comes out as OBR-15.
            var fields = new string[27];
            // Filling every slot with an empty string means no null reaches the join.
            for (int i = 0; i < fields.Length; i++)
                fields[i] = string.Empty;
            fields[0] = f01_SequenceNr.ToString();
            fields[1] = f02_PlacerOrderNumber;
            fields[2] = f03_FillerOrderNumber;
            fields[3] = f04_TestId.Serialize();
            fields[5] = f06_RequestedTimeStamp.Serialize(Storage.DateTimeFormat);
            fields[6] = f07_CollectedTimeStamp.Serialize(Storage.DateTimeFormat);
            fields[14] = f15_SpecimenSource;
            fields[15] = f16_OrderingProvider.Serialize();
            fields[18] = f19_Fasting;
            fields[19] = f20_Filler1;
            fields[21] = f22_ResultsReported.Serialize(Storage.DateTimeFormat);
            fields[23] = f24_DiagnosticServiceId;
            fields[24] = f25_ResultStatus;
            fields[26] = f27_Priority;

            WriteSegment(pb_, id, xUtil.JoinComponents(TrimBlankFields, Storage.FieldDelimiter, fields));

            // Comments are written before results. When read back, an NTE that came after an OBX
            // would be attached to that OBX, so this order keeps request comments with the
            // request.
            foreach (var nte in NTE)
                nte.Serialize(pb_);
            foreach (var obx in OBX)
                obx.Serialize(pb_);
            return pb_;
        }

        /// <summary>
        /// Reads the OBR segment only; xHL7Patient puts the NTE and OBX segments after it in NTE and OBX.
        /// </summary>
        public bool Deserialize(PacketBuffer pb_) {
            try {
                if (!ReadSegmentId(pb_, id))
                    return false;

                // nr is the HL7 field number. Numbers without a case (5, 8 to 14, 17, 18, 21, 23
                // and 26) only move the buffer on.
                for (int nr = 1; nr <= 27; nr++) {
                    var f_ = pb_.NextHL7Field(Storage);
                    switch (nr) {
                        case 1:
                            // TryParse sets the out field to 0 when it fails, so the field is put
                            // back to 1 explicitly.
                            if (!Int32.TryParse(f_.Contents, out f01_SequenceNr))
                                f01_SequenceNr = 1;
                            break;
                        case 2: f02_PlacerOrderNumber = f_.Contents; break;
                        case 3: f03_FillerOrderNumber = f_.Contents; break;
                        case 4: f04_TestId.Deserialize(f_); break;
                        case 6: DateTimeOffsetExtensions.ParseInternal(f_.Contents, out f06_RequestedTimeStamp); break;
                        case 7: DateTimeOffsetExtensions.ParseInternal(f_.Contents, out f07_CollectedTimeStamp); break;
                        case 15: f15_SpecimenSource = f_.Contents; break;
                        case 16: f16_OrderingProvider.Deserialize(f_); break;
                        case 19: f19_Fasting = f_.Contents; break;
                        case 20: f20_Filler1 = f_.Contents; break;
                        case 22: DateTimeOffsetExtensions.ParseInternal(f_.Contents, out f22_ResultsReported); break;
                        case 24: f24_DiagnosticServiceId = f_.Contents; break;
                        case 25: f25_ResultStatus = f_.Contents; break;
                        case 27: f27_Priority = f_.Contents; break;
                    }
                }
                // Skips anything after field 27 up to the end of the segment.
                pb_.ConsumeRecord(Storage);
                return true;
            }
            catch (Exception e) {
                // An exception becomes an error-list entry and a false return. Fields already read
                // keep their new values.
                Storage.ErrorList.Add("Exception: " + e.Message);
                return false;
            }
        }
    }
}
