/*
 * ORC segment (common order) and the OBR requests of that order, which it writes after itself.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework {

    /// <summary>
    /// One ORC segment and the requests grouped under it. Serialize writes both the ORC and its OBR
    /// children, but Deserialize fills only the ORC fields; the OBR list is filled by the patient
    /// reader as it meets requests after this ORC.
    /// </summary>
    public class xHL7CommonOrderSegment : xHL7RecordBase {
        public const string id = "ORC";
        public string f01_OrderControl = string.Empty;
        public string f02_PlacerOrderNumber = string.Empty;
        public string f03_FillerOrderNumber = string.Empty;
        public string f04_PlacerGroupNumber = string.Empty;
        /// <summary>
        /// Keeps the default DateTimeOffset value until a field 9 is parsed into it.
        /// </summary>
        public DateTimeOffset f09_TransactionDateTime = new DateTimeOffset();
        public xHL7PhysicianInfo f12_OrderingProvider;

        /// <summary>
        /// Requests written straight after this segment, in list order.
        /// </summary>
        public List<xHL7ObservationRequest> OBR = new List<xHL7ObservationRequest>();

        public xHL7CommonOrderSegment(xHL7Storage storage_) : base(storage_) {
            f12_OrderingProvider = new xHL7PhysicianInfo(storage_);
        }

        public PacketBuffer Serialize(PacketBuffer pb_) {
            // Fields 5 to 8 and 10 to 11 are written as empty strings so that every kept value
            // stays at its HL7 position. For example, the transaction time is the ninth entry and
            // so becomes ORC-9.
            WriteSegment(pb_, id, xUtil.JoinComponents(TrimBlankFields, Storage.FieldDelimiter,
                f01_OrderControl,
                f02_PlacerOrderNumber,
                f03_FillerOrderNumber,
                f04_PlacerGroupNumber,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                f09_TransactionDateTime.Serialize(Storage.DateTimeFormat),
                string.Empty,
                string.Empty,
                f12_OrderingProvider.Serialize()
                ));

            // The child OBR segments follow the ORC in the same buffer, which lets the patient
            // reader attach them back to this order by their position.
            foreach (var obr in OBR)
                obr.Serialize(pb_);
            return pb_;
        }

        /// <summary>
        /// Reads the ORC segment only; xHL7Patient puts the OBR segments after it in OBR.
        /// </summary>
        public bool Deserialize(PacketBuffer pb_) {
            try {
                if (!ReadSegmentId(pb_, id))
                    return false;

                f01_OrderControl = pb_.NextHL7Field(Storage).Contents;
                f02_PlacerOrderNumber = pb_.NextHL7Field(Storage).Contents;
                f03_FillerOrderNumber = pb_.NextHL7Field(Storage).Contents;
                f04_PlacerGroupNumber = pb_.NextHL7Field(Storage).Contents;

                // Fields 5 to 8 are read and discarded only to move the buffer on to field 9.
                var f_ = pb_.NextHL7Field(Storage);
                f_ = pb_.NextHL7Field(Storage);
                f_ = pb_.NextHL7Field(Storage);
                f_ = pb_.NextHL7Field(Storage);
                // The result of ParseInternal is not checked; whatever it leaves in the out field
                // is kept.
                DateTimeOffsetExtensions.ParseInternal(pb_.NextHL7Field(Storage).Contents, out f09_TransactionDateTime);

                // Fields 10 and 11 are skipped the same way to reach the ordering provider in
                // field 12.
                f_ = pb_.NextHL7Field(Storage);
                f_ = pb_.NextHL7Field(Storage);
                f12_OrderingProvider.Deserialize(pb_.NextHL7Field(Storage));

                // Skips any fields after 12 and the segment end, so the caller can peek at the
                // next segment.
                pb_.ConsumeRecord(Storage);
                return true;
            }
            catch (Exception e) {
                // An exception becomes an error-list entry and a false return. Fields read before
                // the throw keep their new values.
                Storage.ErrorList.Add("Exception: " + e.Message);
                return false;
            }
        }
    }
}
