/*
 * Writes and reads DSP records, each holding one display line with its sequence number, level,
 * break point and result id. Serialize emits the six fields in order, turning the sequence number
 * into text. Deserialize validates the id, requires the first field to be an integer and reads the
 * remaining five fields by position. The header record reads runs of consecutive DSP records into
 * its Dsp list through this method.
 */
using System;

namespace prineTia.Framework {

    public class xHL7DSP : xHL7RecordBase {
        public const string id = "DSP";
        /// <summary>
        /// Starts at 1; Serialize writes it as decimal text.
        /// </summary>
        public int f01_SequenceNr = 1;
        public string f02_DisplayLevel = string.Empty;
        public string f03_DataLine = string.Empty;
        public string f04_BreakPoint = string.Empty;
        public string f05_ResultId = string.Empty;
        public string f06_extra = string.Empty;

        public xHL7DSP(xHL7Storage storage_) : base(storage_) { }

        public PacketBuffer Serialize(PacketBuffer pb_) {
            pb_.WriteString(id);
            pb_.Write(Storage.FieldDelimiter);
            // Blank-field trimming here follows the flag read through Storage.Header.
            pb_.WriteString(xUtil.JoinComponents(Storage.Header.TrimBlankFields, Storage.FieldDelimiter,
                f01_SequenceNr.ToString(),
                f02_DisplayLevel,
                f03_DataLine,
                f04_BreakPoint,
                f05_ResultId,
                f06_extra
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

                // The field delimiter after the id is optional in the input; it is consumed when
                // present so that the next read starts at field 1.
                if (pb_.PeekByte() == Storage.FieldDelimiter) 
                    pb_.ReadByte();

                var f_ = pb_.NextHL7Field(Storage);
                // On failure TryParse leaves f01_SequenceNr at 0 and the whole record is rejected,
                // unlike FT1 and GT1, which fall back to 1 and carry on.
                if (!Int32.TryParse(f_.Contents, out f01_SequenceNr)) {
                    Storage.ErrorList.Add("Unable to parse OBR record sequence number");
                    return false;
                }
                f02_DisplayLevel = pb_.NextHL7Field(Storage).Contents;
                f03_DataLine = pb_.NextHL7Field(Storage).Contents;
                f04_BreakPoint = pb_.NextHL7Field(Storage).Contents;
                f05_ResultId = pb_.NextHL7Field(Storage).Contents;
                f06_extra = pb_.NextHL7Field(Storage).Contents;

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
