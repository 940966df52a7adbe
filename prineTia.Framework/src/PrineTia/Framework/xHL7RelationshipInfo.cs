/*
 * Holds nine text components of one HL7 field and converts them to and from field text. Both
 * directions use the xHL7Storage given at construction: Serialize escapes each value and joins
 * them with its component delimiter, while Deserialize copies already split components from an
 * xHL7Field by position.
 */
namespace prineTia.Framework
{
    public class xHL7RelationshipInfo
    {
        public readonly xHL7Storage Storage;

        public string c01_Identifier = string.Empty;
        public string c02_Text = string.Empty;
        public string c03_CodingSystem = string.Empty;
        public string c04_AltIdentitier = string.Empty;
        public string c05_AltText = string.Empty;
        public string c06_AltCodingSystem = string.Empty;
        public string c07_CodingSystemVersionId = string.Empty;
        public string c08_AltCodingSystemVersionId = string.Empty;
        public string c09_OrigionalTest = string.Empty;

        public xHL7RelationshipInfo(xHL7Storage storage_)
        {
            Storage = storage_;
        }

        /// <summary>
        /// Always emits all nine values in order c01 to c09, each passed through Storage.Escape
        /// before joining.
        /// </summary>
        public string Serialize()
        {
            return xUtil.JoinComponents(Storage.ComponentDelimiter, new[]
            {
                Storage.Escape(c01_Identifier),
                Storage.Escape(c02_Text),
                Storage.Escape(c03_CodingSystem),
                Storage.Escape(c04_AltIdentitier),
                Storage.Escape(c05_AltText),
                Storage.Escape(c06_AltCodingSystem),
                Storage.Escape(c07_CodingSystemVersionId),
                Storage.Escape(c08_AltCodingSystemVersionId),
                Storage.Escape(c09_OrigionalTest),
            });
        }

        /// <summary>
        /// Fills members from the highest component present down to c01 by falling through the
        /// cases. For example, 3 components set c01 to c03 and leave c04 to c09 at their earlier
        /// values. Returns false only for zero components, changing nothing.
        /// </summary>
        public bool Deserialize(xHL7Field field)
        {
            switch (field.Components.Count)
            {
                case 9: c09_OrigionalTest = field.Components[8];
                    goto case 8;
                case 8: c08_AltCodingSystemVersionId = field.Components[7];
                    goto case 7;
                case 7: c07_CodingSystemVersionId = field.Components[6];
                    goto case 6;
                case 6: c06_AltCodingSystem = field.Components[5];
                    goto case 5;
                case 5: c05_AltText = field.Components[4];
                    goto case 4;
                case 4: c04_AltIdentitier = field.Components[3];
                    goto case 3;
                case 3: c03_CodingSystem = field.Components[2];
                    goto case 2;
                case 2: c02_Text = field.Components[1];
                    goto case 1;
                case 1: c01_Identifier = field.Components[0];
                    break;

                default:
                    // More than nine components jumps to case 9, so the first nine are read and
                    // the rest are ignored.
                    if (field.Components.Count > 9)
                        goto case 9;
                    return false;
            }

            return true;
        }
    }
}
