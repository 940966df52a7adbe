/*
 * Writes and reads the GT1 guarantor record, modelling fields 1, 3, 5, 6, 7, 9, 11 and 12:
 * sequence number, name, address, home and work phones, sex, relationship and f12_GuarSSN.
 * Serialize fills positions 2, 4, 8 and 10 with empty strings, and Deseralize discards the same
 * positions, which keeps both sides aligned. Name, address and relationship are composites created
 * in the constructor and filled from whole fields.
 */
using System;

namespace prineTia.Framework {

    public class xHL7Guarantor : xHL7RecordBase {
        public const string id = "GT1";
        public int f01_SequenceNr = 1;
        public xHL7PatientInfo f03_GuarName;
        public xHL7AddressInfo f05_GuarAddress;
        public string f06_GuarHomePhone = string.Empty;
        public string f07_GuarWorkPhone = string.Empty;
        /// <summary>
        /// Defaults to U and is replaced by the ninth field's raw text on reading.
        /// </summary>
        public string f09_GuarSex = "U";
        public xHL7RelationshipInfo f11_GuarRelationship;
        /// <summary>
        /// Left null until Deseralize assigns it.
        /// </summary>
        public string f12_GuarSSN;

        public xHL7Guarantor(xHL7Storage storage_) : base(storage_) {
            f03_GuarName = new xHL7PatientInfo(Storage);
            f05_GuarAddress = new xHL7AddressInfo(Storage);
            f11_GuarRelationship = new xHL7RelationshipInfo(Storage);
        }

        public PacketBuffer Serialize(PacketBuffer pb_) {
            pb_.WriteString(id);
            pb_.Write(Storage.FieldDelimiter);
            // There are twelve entries, so the last value written is field 12; no trimming flag is
            // passed here.
            pb_.WriteString(xUtil.JoinComponents(Storage.FieldDelimiter,
                f01_SequenceNr.ToString(),
                string.Empty,
                f03_GuarName.Serialize(),
                string.Empty,
                f05_GuarAddress.Serialize(),
                f06_GuarHomePhone,
                f07_GuarWorkPhone,
                string.Empty,
                f09_GuarSex,
                string.Empty,
                f11_GuarRelationship.Serialize(),
                f12_GuarSSN
            ));
            pb_.Write(Storage.RecordDelimiter);
            if (Storage.RecordDelimiter1 != 0) pb_.Write(Storage.RecordDelimiter1);
            return pb_;
        }

        public bool Deseralize(PacketBuffer pb_) {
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

                var f_ = pb_.NextHL7Field(Storage);
                // An unreadable sequence number falls back to 1 without logging anything.
                if (!Int32.TryParse(f_.Contents, out f01_SequenceNr)) {
                    f01_SequenceNr = 1;
                }
                f_ = pb_.NextHL7Field(Storage);
                f03_GuarName.Deserialize(pb_.NextHL7Field(Storage));
                f_ = pb_.NextHL7Field(Storage);
                f05_GuarAddress.Deserialize(pb_.NextHL7Field(Storage));
                f06_GuarHomePhone = pb_.NextHL7Field(Storage).Contents;
                f07_GuarWorkPhone = pb_.NextHL7Field(Storage).Contents;
                // Field 8 is read and dropped so that the next read returns field 9, the sex code.
                f_ = pb_.NextHL7Field(Storage);
                f09_GuarSex = pb_.NextHL7Field(Storage).Contents;
                f_ = pb_.NextHL7Field(Storage);
                f11_GuarRelationship.Deserialize(pb_.NextHL7Field(Storage));
                f12_GuarSSN = pb_.NextHL7Field(Storage).Contents;
                // Skips to the record end, so any fields past 12 are ignored.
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
