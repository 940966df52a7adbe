/*
 * OBX segment (one result): value type, test, value, units, reference range, abnormal flags,
 * status, observation time, producer and observer; it writes its comments (NTE) after itself.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework {

    /// <summary>
    /// Holds one OBX segment; positions the class does not keep (OBX-4, 9, 10, 12, 13) are written
    /// empty and skipped when read, so the field numbers in the member names stay aligned with the
    /// wire order.
    /// </summary>
    public class xHL7Result : xHL7RecordBase {
        public const string id = "OBX";
        /// <summary>
        /// Set from OBX-1; when that field doesn't parse as an integer the reader stores 1, the
        /// same as the default.
        /// </summary>
        public int f01_SequenceNr = 1;
        public string f02_ValueType = string.Empty;
        public xHL7TestInfo f03_TestIds;
        public string f05_ResultValues = string.Empty;
        public xHL7UnitsInfo f06_Units;
        public string f07_ReferenceRanges = string.Empty;
        /// <summary>
        /// Each abnormal flag is one repeat of OBX-8; on write they are joined with the storage's
        /// repeat delimiter, e.g. H and A give H~A with the default delimiters.
        /// </summary>
        public List<string> f08_ResultAbnormal = new List<string>();
        public string f11_ResultStatus = string.Empty;
        public DateTimeOffset f14_ObservationTimestamp = new DateTimeOffset();
        public xHL7ProducerInfo f15_ProducerId;
        public xHL7PhysicianInfo f16_ObserverId;

        /// <summary>
        /// Comment segments that Serialize writes straight after this OBX, in list order.
        /// </summary>
        public List<xHL7Comment> NTE = new List<xHL7Comment>();

        public xHL7Result(xHL7Storage storage_) : base(storage_) {
            f03_TestIds = new xHL7TestInfo(storage_);
            f06_Units = new xHL7UnitsInfo(storage_);
            f15_ProducerId = new xHL7ProducerInfo(storage_);
            f16_ObserverId = new xHL7PhysicianInfo(storage_);
        }

        public PacketBuffer Serialize(PacketBuffer pb_) {
            // The field list starts at OBX-1; the empty strings hold places 4, 9, 10, 12 and 13,
            // and TrimBlankFields decides whether trailing empties are dropped.
            WriteSegment(pb_, id, xUtil.JoinComponents(TrimBlankFields, Storage.FieldDelimiter,
                f01_SequenceNr.ToString(),
                f02_ValueType,
                f03_TestIds.Serialize(),
                string.Empty,
                f05_ResultValues,
                f06_Units.Serialize(),
                f07_ReferenceRanges,
                xUtil.JoinComponents(Storage.RepeatDelimiter, f08_ResultAbnormal.ToArray()),
                string.Empty,
                string.Empty,
                f11_ResultStatus,
                string.Empty,
                string.Empty,
                f14_ObservationTimestamp.Serialize(Storage.DateTimeFormat),
                f15_ProducerId.Serialize(),
                f16_ObserverId.Serialize()
                ));

            foreach (var nte in NTE)
                nte.Serialize(pb_);
            return pb_;
        }

        /// <summary>
        /// Reads the OBX segment only; xHL7Patient puts the NTE segments after it in NTE.
        /// </summary>
        public bool Deserialize(PacketBuffer pb_) {
            try {
                if (!ReadSegmentId(pb_, id))
                    return false;

                var f_ = pb_.NextHL7Field(Storage);
                if (!Int32.TryParse(f_.Contents, out f01_SequenceNr))
                    f01_SequenceNr = 1;
                f02_ValueType = pb_.NextHL7Field(Storage).Contents;
                f03_TestIds.Deserialize(pb_.NextHL7Field(Storage));
                // OBX-4 is read and discarded.
                f_ = pb_.NextHL7Field(Storage);
                f05_ResultValues = pb_.NextHL7Field(Storage).Contents;
                f06_Units.Deserialize(pb_.NextHL7Field(Storage));
                f07_ReferenceRanges = pb_.NextHL7Field(Storage).Contents;

                // An empty OBX-8 adds no flag; otherwise each repeat's contents is appended in
                // order.
                f_ = pb_.NextHL7Field(Storage);
                if (f_.Contents.Length != 0)
                    for (int i = 0; i < f_.RepeatCount; i++)
                        f08_ResultAbnormal.Add(f_[i].Contents);

                // OBX-9 and OBX-10 are read only to move past them; OBX-12 and OBX-13 below are
                // handled the same way.
                f_ = pb_.NextHL7Field(Storage);
                f_ = pb_.NextHL7Field(Storage);
                f11_ResultStatus = pb_.NextHL7Field(Storage).Contents;
                f_ = pb_.NextHL7Field(Storage);
                f_ = pb_.NextHL7Field(Storage);
                DateTimeOffsetExtensions.ParseInternal(pb_.NextHL7Field(Storage).Contents, out f14_ObservationTimestamp);
                f15_ProducerId.Deserialize(pb_.NextHL7Field(Storage));
                f16_ObserverId.Deserialize(pb_.NextHL7Field(Storage));

                // Fields after OBX-16 are left unread before ConsumeRecord is called.
                pb_.ConsumeRecord(Storage);
                return true;
            }
            catch (Exception e) {
                // Any exception while reading becomes an entry in the storage's error list and a
                // false result instead of propagating.
                Storage.ErrorList.Add("Exception: " + e.Message);
                return false;
            }
        }
    }
}
