/*
 * ZPS segment (site-defined, under a patient): the mnemonic of the performing facility.
 */
using System;

namespace prineTia.Framework {

    /// <summary>
    /// ZPS reader and writer that keep only field 2.
    /// </summary>
    public class xHL7ZPS : xHL7RecordBase {
        public const string id = "ZPS";
        public string f02_FacilityMnemonic = string.Empty;

        public xHL7ZPS(xHL7Storage storage_) : base(storage_) {}

        public PacketBuffer Serialize(PacketBuffer pb_) {
            // ZPS-1 is written empty so the mnemonic lands in the second field position.
            WriteSegment(pb_, id, xUtil.JoinComponents(TrimBlankFields, Storage.FieldDelimiter,
                string.Empty,
                f02_FacilityMnemonic
                ));
            return pb_;
        }

        /// <summary>
        /// Returns false without reading further when the next segment is not ZPS.
        /// </summary>
        public bool Deserialize(PacketBuffer pb_) {
            try {
                if (!ReadSegmentId(pb_, id))
                    return false;

                // ZPS-1 is read and dropped to reach ZPS-2.
                pb_.NextHL7Field(Storage);
                f02_FacilityMnemonic = pb_.NextHL7Field(Storage).Contents;
                pb_.ConsumeRecord(Storage);
                return true;
            }
            catch (Exception e) {
                // Exceptions become an error-list entry and a false result.
                Storage.ErrorList.Add("Exception: " + e.Message);
                return false;
            }
        }
    }
}
