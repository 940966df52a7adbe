/*
 * Holds a start and end timestamp pair as one composite value. Both are written with the storage's
 * date-time format, joined by the storage's component delimiter, and read back by splitting on
 * that delimiter.
 */
using System;

namespace prineTia.Framework {

    public class xHL7DR {
        public readonly xHL7Storage Storage;
        public DateTimeOffset c01_StartTimeStamp = new DateTimeOffset();
        public DateTimeOffset c02_EndTimeStamp = new DateTimeOffset();

        public xHL7DR(xHL7Storage storage_) {
            Storage = storage_;
        }

        public string Serialize() {
            return xUtil.JoinComponents(Storage.ComponentDelimiter,
                c01_StartTimeStamp.Serialize(Storage.DateTimeFormat),
                c02_EndTimeStamp.Serialize(Storage.DateTimeFormat)
                );
        }

        public bool Deserialize(xHL7Field field) {

            // Split always yields at least one element, so components[0] exists; with no delimiter
            // present, the end timestamp is parsed from an empty string. The method returns true
            // whenever no exception escapes.
            var components = field.Contents.Split(new[] { Storage.ComponentDelimiter }, StringSplitOptions.None);
            DateTimeOffsetExtensions.ParseInternal(components[0], out c01_StartTimeStamp);
            DateTimeOffsetExtensions.ParseInternal(components.Length > 1 ? components[1] : string.Empty, out c02_EndTimeStamp);

            return true;
        }
    }
}
