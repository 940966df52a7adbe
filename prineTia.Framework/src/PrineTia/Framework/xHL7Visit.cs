/*
 * PV1 segment (patient visit): location, attending, referring, consulting and admitting doctors,
 * visit number and admit time.
 */
using System;

namespace prineTia.Framework {

    /// <summary>
    /// PV1 reader and writer that keep seven of its first 44 fields; all others are written empty
    /// and skipped on read.
    /// </summary>
    public class xHL7Visit : xHL7RecordBase {
        public const string id = "PV1";
        public xHL7LocationInfo f03_PatientLocation;
        public xHL7PhysicianInfo f07_AttendingDoc;
        public xHL7PhysicianInfo f08_ReferringDoc;
        public xHL7PhysicianInfo f09_ConsultingDoc;
        public xHL7PhysicianInfo f17_AdmittingDoc;
        public string f19_VisitId = string.Empty;
        public DateTimeOffset f44_AdmitTimeStamp = new DateTimeOffset();

        public xHL7Visit(xHL7Storage storage_) : base(storage_) {
            f03_PatientLocation = new xHL7LocationInfo(storage_);
            f07_AttendingDoc = new xHL7PhysicianInfo(storage_);
            f08_ReferringDoc = new xHL7PhysicianInfo(storage_);
            f09_ConsultingDoc = new xHL7PhysicianInfo(storage_);
            f17_AdmittingDoc = new xHL7PhysicianInfo(storage_);
        }

        public PacketBuffer Serialize(PacketBuffer pb_) {
            // The slot index is the field number minus one, e.g. fields[18] carries PV1-19; every
            // slot starts as an empty string so unset fields are written blank.
            var fields = new string[44];
            for (int i = 0; i < fields.Length; i++)
                fields[i] = string.Empty;
            fields[2] = f03_PatientLocation.Serialize();
            fields[6] = f07_AttendingDoc.Serialize();
            fields[7] = f08_ReferringDoc.Serialize();
            fields[8] = f09_ConsultingDoc.Serialize();
            fields[16] = f17_AdmittingDoc.Serialize();
            fields[18] = f19_VisitId;
            // Written in the storage's date format; an admit time never set is the default
            // DateTimeOffset value.
            fields[43] = f44_AdmitTimeStamp.Serialize(Storage.DateTimeFormat);

            // TrimBlankFields decides whether the run of empty fields after the last filled one is
            // written.
            WriteSegment(pb_, id, xUtil.JoinComponents(TrimBlankFields, Storage.FieldDelimiter, fields));
            return pb_;
        }

        public bool Deserialize(PacketBuffer pb_) {
            try {
                if (!ReadSegmentId(pb_, id))
                    return false;

                // Reads PV1-1 through PV1-44 in order, one per pass, so nr is the field number;
                // the switch picks the seven kept fields and ignores the rest, e.g. nr 19 gives
                // the visit id.
                for (int nr = 1; nr <= 44; nr++) {
                    var f_ = pb_.NextHL7Field(Storage);
                    switch (nr) {
                        case 3: f03_PatientLocation.Deserialize(f_); break;
                        case 7: f07_AttendingDoc.Deserialize(f_); break;
                        case 8: f08_ReferringDoc.Deserialize(f_); break;
                        case 9: f09_ConsultingDoc.Deserialize(f_); break;
                        case 17: f17_AdmittingDoc.Deserialize(f_); break;
                        case 19: f19_VisitId = f_.Contents; break;
                        case 44: DateTimeOffsetExtensions.ParseInternal(f_.Contents, out f44_AdmitTimeStamp); break;
                    }
                }
                // Anything after PV1-44 is left for ConsumeRecord.
                pb_.ConsumeRecord(Storage);
                return true;
            }
            catch (Exception e) {
                // An exception while reading is recorded in the storage's error list and reported
                // as false.
                Storage.ErrorList.Add("Exception: " + e.Message);
                return false;
            }
        }
    }
}
