/*
 * HL7 XPN data type (a person's name): last, first, middle initial and suffix.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// Used for both the patient name (PID-5) and the mother's maiden name (PID-6). The patient
    /// creates a separate instance for each, sharing its storage.
    /// </summary>
    public class xHL7PatientInfo
    {
        public readonly xHL7Storage Storage;
        public string c01_LastName = string.Empty;
        public string c02_FirstName = string.Empty;
        public string c03_Initial = string.Empty;
        public string c04_Suffix = string.Empty;

        public xHL7PatientInfo(xHL7Storage storage_)
        {
            Storage = storage_;
        }

        public string Serialize()
        {
            // Escapes the four components and joins them with the storage's component delimiter in
            // last, first, initial, suffix order. Deserialize reads them back from the same
            // positions.
            return xUtil.JoinComponents(Storage.ComponentDelimiter, Storage.Escape(c01_LastName), Storage.Escape(c02_FirstName),
                                            Storage.Escape(c03_Initial), Storage.Escape(c04_Suffix));
        }

        public bool Deserialize(xHL7Field field)
        {
            // An empty component list gives false and keeps the earlier values. Otherwise indexes
            // 0 to 3 are copied by position.
            if (field.Components.Count == 0)
                return false;
            c01_LastName = field.Components[0];
            c02_FirstName = field.Components[1];
            c03_Initial = field.Components[2];
            c04_Suffix = field.Components[3];
            return true;
        }
    }
}
