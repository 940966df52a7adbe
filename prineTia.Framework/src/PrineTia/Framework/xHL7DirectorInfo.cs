/*
 * Holds a seven-part director name tied to a storage: title, last name, first name, initial,
 * suffix, prefix and degree. It is written as one escaped component string and read back from a
 * parsed field. Serialize and Deserialize use the same positional order, so the members' order
 * must match the component order.
 */
namespace prineTia.Framework
{

    public class xHL7DirectorInfo
    {
        public readonly xHL7Storage Storage; // storage

        public string c01_Title = string.Empty;
        public string c02_LastName = string.Empty;
        public string c03_FirstName = string.Empty;
        public string c04_Initial = string.Empty;
        public string c05_Suffix = string.Empty;
        public string c06_Prefix = string.Empty;
        public string c07_Degree = string.Empty;

        public xHL7DirectorInfo(xHL7Storage storage_)
        {
            Storage = storage_;
        }

        public string Serialize()
        {
            // Every part is escaped and all seven are always joined. Unlike xHL7DH, an all-empty
            // value gets no shortcut.
            return xUtil.JoinComponents(Storage.ComponentDelimiter, Storage.Escape(c01_Title),
                Storage.Escape(c02_LastName),
                Storage.Escape(c03_FirstName),
                Storage.Escape(c04_Initial),
                Storage.Escape(c05_Suffix),
                Storage.Escape(c06_Prefix),
                Storage.Escape(c07_Degree));
        }

        public bool Deserialize(xHL7Field field)
        {
            // With more than seven components, the first seven are taken and the rest ignored,
            // which gives the same result as case 7.
            if (field.Components.Count > 7)
            {
                c01_Title = field.Components[0];
                c02_LastName = field.Components[1];
                c03_FirstName = field.Components[2];
                c04_Initial = field.Components[3];
                c05_Suffix = field.Components[4];
                c06_Prefix = field.Components[5];
                c07_Degree = field.Components[6];
                return true;
            }

            // With one to seven components, only that many leading parts are overwritten; the
            // others keep their earlier values, so reusing an instance can mix old and new data.
            // For example, three components set title, last name and first name and leave the
            // initial onward untouched. Zero components is the only count that returns false.
            switch (field.Components.Count)
            {
                case 7:
                    c01_Title = field.Components[0];
                    c02_LastName = field.Components[1];
                    c03_FirstName = field.Components[2];
                    c04_Initial = field.Components[3];
                    c05_Suffix = field.Components[4];
                    c06_Prefix = field.Components[5];
                    c07_Degree = field.Components[6];
                    break;
                case 6:
                    c01_Title = field.Components[0];
                    c02_LastName = field.Components[1];
                    c03_FirstName = field.Components[2];
                    c04_Initial = field.Components[3];
                    c05_Suffix = field.Components[4];
                    c06_Prefix = field.Components[5];
                    break;
                case 5:
                    c01_Title = field.Components[0];
                    c02_LastName = field.Components[1];
                    c03_FirstName = field.Components[2];
                    c04_Initial = field.Components[3];
                    c05_Suffix = field.Components[4];
                    break;
                case 4:
                    c01_Title = field.Components[0];
                    c02_LastName = field.Components[1];
                    c03_FirstName = field.Components[2];
                    c04_Initial = field.Components[3];
                    break;
                case 3:
                    c01_Title = field.Components[0];
                    c02_LastName = field.Components[1];
                    c03_FirstName = field.Components[2];
                    break;
                case 2:
                    c01_Title = field.Components[0];
                    c02_LastName = field.Components[1];
                    break;
                case 1:
                    c01_Title = field.Components[0];
                    break;
                default:
                    return false;
            }

            return true;
        }

    }
}
