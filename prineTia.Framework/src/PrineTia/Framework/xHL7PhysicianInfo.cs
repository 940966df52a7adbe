/*
 * HL7 XCN data type (a person: physician, operator, observer): id and name components.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// Fills the ordering provider in ORC-12 and OBR-16. Each of those segments creates its own
    /// instance in its constructor, sharing the segment's storage.
    /// </summary>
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
            // Escapes the six components and joins them with the storage's component delimiter,
            // with the id first and the prefix last. Deserialize reads them from indexes 0 to 5 in
            // the same order.
            return xUtil.JoinComponents(Storage.ComponentDelimiter, Storage.Escape(c01_ID), Storage.Escape(c02_LastName),
                                            Storage.Escape(c03_FirstName), Storage.Escape(c04_Initial),
                                            Storage.Escape(c05_Suffix), Storage.Escape(c06_prefix));
        }

        public bool Deserialize(xHL7Field field)
        {
            // An empty component list gives false and keeps the earlier values. Otherwise each
            // component is copied by position, so the order here must match Serialize.
            if (field.Components.Count == 0)
                return false;
            c01_ID = field.Components[0];
            c02_LastName = field.Components[1];
            c03_FirstName = field.Components[2];
            c04_Initial = field.Components[3];
            c05_Suffix = field.Components[4];
            c06_prefix = field.Components[5];
            return true;
        }
    }
}
