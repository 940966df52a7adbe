/*
 * The producer of a result (OBX-15): id, name, address and phone of the performing lab; the 7th
 * component is written empty.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// Seven named values that map to components 1 to 6 and 8. Position 7 has no field, so the
    /// class keeps an empty placeholder there.
    /// </summary>
    public class xHL7ProducerInfo
    {
        public readonly xHL7Storage Storage;
        public string c01_ID = string.Empty;
        public string c02_Name = string.Empty;
        public string c03_Address = string.Empty;
        public string c04_City = string.Empty;
        public string c05_State = string.Empty;
        public string c06_Zip = string.Empty;
        public string c08_Phone = string.Empty;

        public xHL7ProducerInfo(xHL7Storage storage_)
        {
            Storage = storage_;
        }

        public string Serialize()
        {
            // The empty string in seventh place pushes the phone number into component 8, and
            // Deserialize reads it back from index 7 to match. Removing the placeholder would
            // shift the phone number into component 7.
            return xUtil.JoinComponents(Storage.ComponentDelimiter, Storage.Escape(c01_ID), Storage.Escape(c02_Name),
                                            Storage.Escape(c03_Address), Storage.Escape(c04_City), Storage.Escape(c05_State),
                                            Storage.Escape(c06_Zip), string.Empty, Storage.Escape(c08_Phone));
        }

        public bool Deserialize(xHL7Field field)
        {
            // An empty component list gives false and keeps the earlier values. Index i holds
            // component i+1. Index 6 (component 7) is never read, so any value a sender puts there
            // is dropped.
            if (field.Components.Count == 0)
                return false;
            c01_ID = field.Components[0];
            c02_Name = field.Components[1];
            c03_Address = field.Components[2];
            c04_City = field.Components[3];
            c05_State = field.Components[4];
            c06_Zip = field.Components[5];
            c08_Phone = field.Components[7];
            return true;
        }
    }
}
