/*
 * HL7 PL data type (a patient location, PV1-3 and FT1-16): point of care, facility and location
 * description; the components between them are written empty.
 */
namespace prineTia.Framework
{
    public class xHL7LocationInfo
    {
        public readonly xHL7Storage Storage;
        public string c01_PointOfCare = string.Empty;
        public string c04_FacilityName = string.Empty;
        public string c09_LocationsDescription = string.Empty;

        public xHL7LocationInfo(xHL7Storage storage_)
        {
            Storage = storage_;
        }

        public string Serialize()
        {
            return xUtil.JoinComponents(Storage.ComponentDelimiter, Storage.Escape(c01_PointOfCare), string.Empty, string.Empty,
                                            Storage.Escape(c04_FacilityName), string.Empty, string.Empty, string.Empty, string.Empty,
                                            Storage.Escape(c09_LocationsDescription));
        }

        public bool Deserialize(xHL7Field field)
        {
            if (field.Components.Count == 0)
                return false;
            c01_PointOfCare = field.Components[0];
            c04_FacilityName = field.Components[3];
            c09_LocationsDescription = field.Components[8];
            return true;
        }
    }
}
