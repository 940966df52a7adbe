/*
 * NTE segment: a comment under a patient, an order or a result.
 */
using System;

namespace prineTia.Framework {

    public class xHL7Comment : xHL7RecordBase {
        public const string id = "NTE";
        public string f02_CommentSource = string.Empty;
        public string f03_CommentText = string.Empty;

        public xHL7Comment(xHL7Storage storage_) : base(storage_) {}

        public PacketBuffer Serialize(PacketBuffer pb_) {
            pb_.WriteString(id);
            pb_.Write(Storage.FieldDelimiter);
            pb_.WriteString(xUtil.JoinComponents(TrimBlankFields, Storage.FieldDelimiter,
                string.Empty,
                f02_CommentSource,
                f03_CommentText
                ));
            pb_.Write(Storage.RecordDelimiter);
            if (Storage.RecordDelimiter1 != 0) pb_.Write(Storage.RecordDelimiter1);
            return pb_;
        }

        public bool Deserialize(PacketBuffer pb_) {
            try {
                pb_.ConsumeWhitespace();

                var segType = pb_.PeekString(3);
                if (segType != id) {
                    Storage.ErrorList.Add(string.Format("Expected record id '{0}', read '{1}'", id, segType));
                    return false;
                }
                segType = pb_.ReadStringWithLen(3);

                if (!pb_.AtEndOfStream && pb_.PeekByte() == Storage.FieldDelimiter)
                    pb_.ReadByte();

                pb_.NextHL7Field(Storage);
                f02_CommentSource = pb_.NextHL7Field(Storage).Contents;
                f03_CommentText = pb_.NextHL7Field(Storage).Contents;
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
