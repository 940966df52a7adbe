/*
 * NTE segment: a comment under a patient, an order or a result.
 */
using System;

namespace prineTia.Framework {

    /// <summary>
    /// One NTE segment. The same type serves under a patient, a request and a result; xHL7Patient
    /// decides which list a parsed comment goes into.
    /// </summary>
    public class xHL7Comment : xHL7RecordBase {
        public const string id = "NTE";
        public string f02_CommentSource = string.Empty;
        public string f03_CommentText = string.Empty;

        public xHL7Comment(xHL7Storage storage_) : base(storage_) {}

        public PacketBuffer Serialize(PacketBuffer pb_) {
            // The first field (NTE-1, the set id) is always written empty, so the source and the
            // text land in fields 2 and 3.
            WriteSegment(pb_, id, xUtil.JoinComponents(TrimBlankFields, Storage.FieldDelimiter,
                string.Empty,
                f02_CommentSource,
                f03_CommentText
                ));
            return pb_;
        }

        public bool Deserialize(PacketBuffer pb_) {
            try {
                if (!ReadSegmentId(pb_, id))
                    return false;

                // The set id field is read and thrown away. Its only purpose is to move the buffer
                // on to field 2.
                pb_.NextHL7Field(Storage);
                f02_CommentSource = pb_.NextHL7Field(Storage).Contents;
                f03_CommentText = pb_.NextHL7Field(Storage).Contents;
                // Drops whatever is left of the segment, so the buffer is left at the start of the
                // next segment.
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
