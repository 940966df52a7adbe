/*
 * Writes and reads the EVN event record: an event type code, three timestamps, a reason code and
 * an operator composite, in that positional order. The constructor builds the operator composite
 * and copies the storage's date-time format, which Serialize uses for all three timestamps.
 * Deserialize parses the timestamps through ParseInternal whatever that format is. Errors and
 * exceptions during reading land in Storage.ErrorList with a false result.
 */
using System;

namespace prineTia.Framework {

    public class xHL7EVN : xHL7RecordBase {
        public const string id = "EVN";
        public string f01_EventTypeCode = "";
        public DateTimeOffset f02_TimeStampRecorded = new DateTimeOffset();
        public DateTimeOffset f03_TimeStampPlannedEvent = new DateTimeOffset();
        public string f04_EventReasonCode = "";
        public xHL7PhysicianInfo f05_Operator;
        public DateTimeOffset f06_TimeStampEventOccured = new DateTimeOffset();

        /// <summary>
        /// The constructor replaces this literal with Storage.DateTimeFormat; changing the field
        /// afterwards alters only this record's output format.
        /// </summary>
        public string DateTimeFormat = "yyyyMMddHHmmss";

        public xHL7EVN(xHL7Storage storage_) : base(storage_) {
            f05_Operator = new xHL7PhysicianInfo(Storage);
            DateTimeFormat = Storage.DateTimeFormat;
        }

        public PacketBuffer Serialize(PacketBuffer pb_) {
            pb_.WriteString(id);
            pb_.Write(Storage.FieldDelimiter);
            // No trimming flag is passed here, unlike the DSC, DSP and ERR records, so this record
            // uses the other JoinComponents overload.
            pb_.WriteString(xUtil.JoinComponents(Storage.FieldDelimiter,
                f01_EventTypeCode.ToString(),
                f02_TimeStampRecorded.Serialize(DateTimeFormat),
                f03_TimeStampPlannedEvent.Serialize(DateTimeFormat),
                f04_EventReasonCode.ToString(),
                f05_Operator.Serialize(),
                f06_TimeStampEventOccured.Serialize(DateTimeFormat)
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

                f01_EventTypeCode = pb_.NextHL7Field(Storage).Contents;

                var f_ = pb_.NextHL7Field(Storage);
                DateTimeOffsetExtensions.ParseInternal(f_.Contents, out f02_TimeStampRecorded);

                f_ = pb_.NextHL7Field(Storage);
                DateTimeOffsetExtensions.ParseInternal(f_.Contents, out f03_TimeStampPlannedEvent);

                f04_EventReasonCode = pb_.NextHL7Field(Storage).Contents;

                f_ = pb_.NextHL7Field(Storage);
                // The operator field is handed whole to the composite's own Deserialize.
                f05_Operator.Deserialize(f_);

                f_ = pb_.NextHL7Field(Storage);
                DateTimeOffsetExtensions.ParseInternal(f_.Contents, out f06_TimeStampEventOccured);

                // Consumes whatever remains of the record, so extra fields past the sixth do not
                // disturb the read of the next record.
                pb_.ConsumeRecord(Storage);

            }
            catch (Exception e) {
                Storage.ErrorList.Add("Exception: " + e.Message);
                return false;
            }

            return true;
        }
    }
}
