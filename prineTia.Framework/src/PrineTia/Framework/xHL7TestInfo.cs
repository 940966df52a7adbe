/*
 * HL7 CE data type used for test codes (OBR-4, OBX-3, FT1 codes): code, name, coding system and
 * the alternate code and name.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// Five components of a coded test field, each escaped with the storage's delimiters when
    /// written, so a name containing the component delimiter cannot split into extra components.
    /// </summary>
    public class xHL7TestInfo
    {
        public readonly xHL7Storage Storage;
        public string c01_TestId = string.Empty;
        public string c02_TestName = string.Empty;
        public string c03_CodingSystem = string.Empty;
        public string c04_AltId = string.Empty;
        public string c05_AltText = string.Empty;

        public xHL7TestInfo(xHL7Storage storage_)
        {
            Storage = storage_;
        }

        public string Serialize()
        {
            // Components are joined in c01 to c05 order, so the test id is always the first
            // component and the alternate text the fifth.
            return xUtil.JoinComponents(Storage.ComponentDelimiter, Storage.Escape(c01_TestId), Storage.Escape(c02_TestName),
                                            Storage.Escape(c03_CodingSystem), Storage.Escape(c04_AltId),
                                            Storage.Escape(c05_AltText));
        }

        public bool Deserialize(xHL7Field field)
        {
            // A field without components leaves every member unchanged and returns false;
            // otherwise components are copied by position, the first into the test id.
            if (field.Components.Count == 0)
                return false;
            c01_TestId = field.Components[0];
            c02_TestName = field.Components[1];
            c03_CodingSystem = field.Components[2];
            c04_AltId = field.Components[3];
            c05_AltText = field.Components[4];
            return true;
        }
    }
}
