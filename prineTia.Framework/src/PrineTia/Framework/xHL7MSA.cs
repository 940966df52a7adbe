/*
 * MSA segment: the acknowledgement code (AA, AE, AR, CA) of an ACK, the control id of the
 * message it answers and its text.
 */
using System;

namespace prineTia.Framework {

    /// <summary>
    /// The MSA segment of an acknowledgement. Its three fields are written and read in the same
    /// order, so a written segment reads back into the same values.
    /// </summary>
    public class xHL7MSA : xHL7RecordBase {
        public const string id = "MSA";
        public string f01_AcknowledgementCode = string.Empty;
        public string f02_MessageControlId = string.Empty;
        public string f03_Message = string.Empty;

        public xHL7MSA(xHL7Storage storage_) : base(storage_) {}

        public PacketBuffer Serialize(PacketBuffer pb_) {
            // MSA has no leading set id, so the acknowledgement code is written as field 1,
            // directly after the segment id.
            WriteSegment(pb_, id, xUtil.JoinComponents(TrimBlankFields, Storage.FieldDelimiter,
                f01_AcknowledgementCode,
                f02_MessageControlId,
                f03_Message
                ));
            return pb_;
        }

        /// <summary>
        /// Returns false with no error entry when the buffer is not at an MSA segment, and false
        /// with an error entry when an exception is thrown. Any fields after the third are skipped
        /// by ConsumeRecord.
        /// </summary>
        public bool Deserialize(PacketBuffer pb_) {
            try {
                if (!ReadSegmentId(pb_, id))
                    return false;

                f01_AcknowledgementCode = pb_.NextHL7Field(Storage).Contents;
                f02_MessageControlId = pb_.NextHL7Field(Storage).Contents;
                f03_Message = pb_.NextHL7Field(Storage).Contents;
                pb_.ConsumeRecord(Storage);
                return true;
            }
            catch (Exception e) {
                Storage.ErrorList.Add("Exception: " + e.Message);
                return false;
            }
        }
    }
}
