/*
 * Writes and reads the ERR record, which here carries only a single error code field.
 * ConsumeRecord skips any further fields in incoming data.
 */
using System;

namespace prineTia.Framework {

    public class xHL7ERR: xHL7RecordBase {
        public const string id = "ERR";
        public string f01_ErrorCode = string.Empty;

        public xHL7ERR(xHL7Storage storage_) : base(storage_) {}

        public PacketBuffer Serialize(PacketBuffer pb_) {
            pb_.WriteString(id);
            pb_.Write(Storage.FieldDelimiter);
            // The lone error code still goes through JoinComponents, so the blank-field trimming
            // flag read through Storage.Header applies to it as well.
            pb_.WriteString(xUtil.JoinComponents(Storage.Header.TrimBlankFields, Storage.FieldDelimiter,
                f01_ErrorCode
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

                if (pb_.PeekByte() == Storage.FieldDelimiter) 
                    pb_.ReadByte();

                f01_ErrorCode = pb_.NextHL7Field(Storage).Contents;
                pb_.ConsumeRecord(Storage);
                return true;
            }
            catch (Exception e) {
                // Any exception while reading is caught, its message is recorded in
                // Storage.ErrorList and false is returned, so callers only need to check the
                // result.
                Storage.ErrorList.Add("Exception: " + e.Message);
                return false;
            }
        }
    }
}
