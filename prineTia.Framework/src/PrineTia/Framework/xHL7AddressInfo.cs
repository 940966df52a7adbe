/*
 * HL7 XAD data type (an address, GT1-5): street, other designation, city, state and zip.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// Holds the five address components as plain strings. The storage passed in supplies both the
    /// component delimiter and the escaping that Serialize uses, so the address has to belong to
    /// the same storage as the segment that writes it.
    /// </summary>
    public class xHL7AddressInfo
    {
        public readonly xHL7Storage Storage;
        public string c01_Street = string.Empty;
        public string c02_OtherDesignation = string.Empty;
        public string c03_City = string.Empty;
        public string c04_State = string.Empty;
        public string c05_Zip = string.Empty;

        public xHL7AddressInfo(xHL7Storage storage_)
        {
            Storage = storage_;
        }

        /// <summary>
        /// Runs each component through the storage's Escape, then joins the five results with the
        /// storage's component delimiter in street, other designation, city, state, zip order.
        /// Deserialize reads them back from the same positions.
        /// </summary>
        public string Serialize()
        {
            return xUtil.JoinComponents(Storage.ComponentDelimiter, Storage.Escape(c01_Street), Storage.Escape(c02_OtherDesignation),
                                            Storage.Escape(c03_City), Storage.Escape(c04_State), Storage.Escape(c05_Zip));
        }

        /// <summary>
        /// An empty component list returns false and leaves the earlier values as they were.
        /// Otherwise components are copied by position: index 0 is the street and index 4 is the
        /// zip.
        /// </summary>
        public bool Deserialize(xHL7Field field)
        {
            if (field.Components.Count == 0)
                return false;
            c01_Street = field.Components[0];
            c02_OtherDesignation = field.Components[1];
            c03_City = field.Components[2];
            c04_State = field.Components[3];
            c05_Zip = field.Components[4];
            return true;
        }
    }
}
