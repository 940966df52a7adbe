/*
 * Holds a six-part coded element tied to an xHL7Storage. It writes the element as one component
 * string using that storage's delimiters and escaping, and reads it back from a parsed field by
 * position.
 */
namespace prineTia.Framework
{

    public class xHL7CWE
    {
        public readonly xHL7Storage Storage;
        public string c01_ID = string.Empty;
        public string c02_Name = string.Empty;
        public string c03_CodingSystem = string.Empty;
        public string c04_AltIdentitier = string.Empty;
        public string c05_AltText = string.Empty;
        public string c06_AltCodingSystem = string.Empty;

        public xHL7CWE(xHL7Storage storage_)
        {
            Storage = storage_;
        }

        public string Serialize()
        {
            // Each part is escaped on its own, then all six are joined with the component
            // delimiter.
            return xUtil.JoinComponents(Storage.ComponentDelimiter, Storage.Escape(c01_ID), Storage.Escape(c02_Name),
                                            Storage.Escape(c03_CodingSystem), Storage.Escape(c04_AltIdentitier),
                                            Storage.Escape(c05_AltText), Storage.Escape(c06_AltCodingSystem));
        }

        /// <summary>
        /// The cases fall downward through goto, so N components set the first N parts. For
        /// example, three components set c03, c02 and c01, and the parts not reached keep their
        /// earlier values. Counts above six go to default, which shares case 6, so extra components
        /// are ignored. Zero components returns false and changes nothing.
        /// </summary>
        public bool Deserialize(xHL7Field field)
        {
            switch (field.Components.Count)
            {
                case 0: return false;
                default:
                case 6: c06_AltCodingSystem = field.Components[5]; goto case 5;
                case 5: c05_AltText = field.Components[4]; goto case 4;
                case 4: c04_AltIdentitier = field.Components[3]; goto case 3;
                case 3: c03_CodingSystem = field.Components[2]; goto case 2;
                case 2: c02_Name = field.Components[1]; goto case 1;
                case 1: c01_ID = field.Components[0]; break;

            }
            return true;
        }
    }
}
