/*
 * HL7 XCN data type (a person: physician, operator, observer): id and name components.
 */
namespace prineTia.Framework
{
    public class xHL7PhysicianInfo
    {
        public readonly xHL7Storage Storage;
        public string c01_ID = string.Empty;
        public string c02_LastName = string.Empty;
        public string c03_FirstName = string.Empty;
        public string c04_Initial = string.Empty;
        public string c05_Suffix = string.Empty;
        public string c06_prefix = string.Empty;

        public xHL7PhysicianInfo(xHL7Storage storage_)
        {
            Storage = storage_;
        }

        public string Serialize()
        {
            return xUtil.JoinComponents(Storage.ComponentDelimiter, Storage.Escape(c01_ID), Storage.Escape(c02_LastName),
                                            Storage.Escape(c03_FirstName), Storage.Escape(c04_Initial),
                                            Storage.Escape(c05_Suffix), Storage.Escape(c06_prefix));
        }

        public bool Deserialize(xHL7Field field)
        {
            switch (field.Components.Count)
            {
                case 0: return false;
                default:
                case 6: c06_prefix = field.Components[5]; goto case 5;
                case 5: c05_Suffix = field.Components[4]; goto case 4;
                case 4: c04_Initial = field.Components[3]; goto case 3;
                case 3: c03_FirstName = field.Components[2]; goto case 2;
                case 2: c02_LastName = field.Components[1]; goto case 1;
                case 1: c01_ID = field.Components[0]; break;
            }
            return true;
        }
    }
}
