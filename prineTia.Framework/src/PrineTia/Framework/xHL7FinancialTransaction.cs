/*
 * Writes and reads the FT1 financial transaction record for a fixed subset of its positional
 * fields: sequence number, transaction date, type and code, quantity, patient location, patient
 * type, diagnosis repetitions, ordering physician, procedure modifier and notice. Serialize pads
 * the positions it does not model with empty strings, and Deserialize reads and discards the same
 * positions, so both keep field n at position n. The constructor builds the composite fields
 * against the storage, and each composite is filled through its own Serialize and Deserialize.
 * Clone copies the values into a record bound to another storage.
 */
using System;

namespace prineTia.Framework {

    public class xHL7FinancialTransaction : xHL7RecordBase {
        public const string id = "FT1";
        public int f01_SequenceNr = 1;
        public DateTimeOffset f04_TransactionDate = new DateTimeOffset();
        /// <summary>
        /// Defaults to CG. Deserialize overwrites it with whatever text the sixth field holds,
        /// including an empty string.
        /// </summary>
        public string f06_TransactionType = "CG";
        public xHL7TestInfo f07_TransactionCode;
        public int f10_Quantity = 1;
        public xHL7LocationInfo f16_PatientLocation;
        public string f18_PatientType;
        /// <summary>
        /// Starts empty. Deserialize appends one entry per repetition of field 19 without clearing
        /// the list first, so reading twice into one instance accumulates entries.
        /// </summary>
        public xHL7SerializableList<xHL7DG1Info> f19_PrimaryDiagnosis = new xHL7SerializableList<xHL7DG1Info>();
        public xHL7PhysicianInfo f21_OrderingPhysician;
        public xHL7TestInfo f26_ProcedureCodeModifier;
        public xHL7TestInfo f27_AbnNotice;

        public string DateTimeFormat = "yyyyMMddHHmmss";

        public xHL7FinancialTransaction(xHL7Storage storage_) : base(storage_) {
            f07_TransactionCode = new xHL7TestInfo(Storage);
            f16_PatientLocation = new xHL7LocationInfo(Storage);
            f21_OrderingPhysician = new xHL7PhysicianInfo(Storage);
            f26_ProcedureCodeModifier = new xHL7TestInfo(Storage);
            f27_AbnNotice = new xHL7TestInfo(Storage);
            DateTimeFormat = Storage.DateTimeFormat;
        }

        public PacketBuffer Serialize(PacketBuffer pb_) {
            pb_.WriteString(id);
            pb_.Write(Storage.FieldDelimiter);
            // Each empty string fills an unmodelled position, giving 27 entries in all; for
            // example, f10_Quantity lands as the tenth field after the id.
            pb_.WriteString(xUtil.JoinComponents(Storage.FieldDelimiter,
                f01_SequenceNr.ToString(),
                string.Empty,
                string.Empty,
                f04_TransactionDate.Serialize(DateTimeFormat),
                string.Empty,
                f06_TransactionType,
                f07_TransactionCode.Serialize(),
                string.Empty,
                string.Empty,
                f10_Quantity.ToString(),
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                f16_PatientLocation.Serialize(),
                string.Empty,
                f18_PatientType,
                f19_PrimaryDiagnosis.Serialize(Storage.RepeatDelimiter, eAstmSerializeInstructions.Default),
                string.Empty,
                f21_OrderingPhysician.Serialize(),
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                f26_ProcedureCodeModifier.Serialize(),
                f27_AbnNotice.Serialize()
            ));
            pb_.Write(Storage.RecordDelimiter);
            if (Storage.RecordDelimiter1 != 0) pb_.Write(Storage.RecordDelimiter1);
            return pb_;
        }

        public bool Deserialize(PacketBuffer pb_, bool fReadChildren_) {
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
                // A missing or non-numeric sequence number is not an error here; it silently falls
                // back to 1.
                if (!Int32.TryParse(f_.Contents, out f01_SequenceNr)) {
                    f01_SequenceNr = 1;
                }

                f_ = pb_.NextHL7Field(Storage);
                f_ = pb_.NextHL7Field(Storage);

                DateTimeOffsetExtensions.ParseInternal(pb_.NextHL7Field(Storage).Contents, out f04_TransactionDate);

                f_ = pb_.NextHL7Field(Storage);                
                f06_TransactionType = pb_.NextHL7Field(Storage).Contents;

                f07_TransactionCode.Deserialize(pb_.NextHL7Field(Storage));

                f_ = pb_.NextHL7Field(Storage);                
                f_ = pb_.NextHL7Field(Storage);                
                // After fields 8 and 9 are discarded, this read yields field 10, the quantity.
                f_ = pb_.NextHL7Field(Storage);                
                // A bad quantity is logged but does not fail the record. It is reset to 1, because
                // TryParse would otherwise have left 0.
                if (!Int32.TryParse(f_.Contents, out f10_Quantity)) {
                    Storage.ErrorList.Add("Unable to parse FT1 record quantity");
                    f10_Quantity = 1;
                }
                f_ = pb_.NextHL7Field(Storage);                
                f_ = pb_.NextHL7Field(Storage);                
                f_ = pb_.NextHL7Field(Storage);                
                f_ = pb_.NextHL7Field(Storage);                
                f_ = pb_.NextHL7Field(Storage);                
                f16_PatientLocation.Deserialize(pb_.NextHL7Field(Storage));

                f_ = pb_.NextHL7Field(Storage); 
                f18_PatientType = pb_.NextHL7Field(Storage).Contents;

                f_ = pb_.NextHL7Field(Storage);                
                // Each repetition i of field 19 becomes one diagnosis entry, taking components 0,
                // 1 and 2 as the code, description and coding system.
                for (int i = 0; i < f_.RepeatCount; i++) {
                    var inf = new xHL7DG1Info(Storage) { 
                        c01_Code = f_[i][0],
                        c02_Description = f_[i][1],
                        c03_CodingSystem = f_[i][2]
                    };
                    f19_PrimaryDiagnosis.Add(inf);
                }

                // Field 20 is discarded, so the following read is field 21.
                f_ = pb_.NextHL7Field(Storage);
                f21_OrderingPhysician.Deserialize(pb_.NextHL7Field(Storage));

                f_ = pb_.NextHL7Field(Storage);
                f_ = pb_.NextHL7Field(Storage);
                f_ = pb_.NextHL7Field(Storage);
                f_ = pb_.NextHL7Field(Storage);
                // Fields 22 to 25 were skipped just above, so these two reads take fields 26 and
                // 27.
                f26_ProcedureCodeModifier.Deserialize(pb_.NextHL7Field(Storage));
                f27_AbnNotice.Deserialize(pb_.NextHL7Field(Storage));

                pb_.ConsumeRecord(Storage);
            }
            catch (Exception e) {
                Storage.ErrorList.Add("Exception: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The composites and the diagnosis list are assigned by reference, so the clone shares
        /// them with this record; adding a diagnosis to one list shows in both. The composites
        /// built by the new record's constructor are replaced, and its DateTimeFormat comes from
        /// the given storage.
        /// </summary>
        public xHL7FinancialTransaction Clone(xHL7Storage storage) {
            var item = new xHL7FinancialTransaction(storage) {
                f01_SequenceNr = f01_SequenceNr,
                f04_TransactionDate = f04_TransactionDate,
                f06_TransactionType = f06_TransactionType,
                f07_TransactionCode = f07_TransactionCode,
                f10_Quantity = f10_Quantity,
                f16_PatientLocation = f16_PatientLocation,
                f18_PatientType = f18_PatientType,
                f19_PrimaryDiagnosis = f19_PrimaryDiagnosis,
                f21_OrderingPhysician = f21_OrderingPhysician,
                f26_ProcedureCodeModifier = f26_ProcedureCodeModifier,
                f27_AbnNotice = f27_AbnNotice
            };
            return item;
        }
    }
}
