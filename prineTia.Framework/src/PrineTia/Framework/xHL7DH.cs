/*
 * Holds a three-part identifier tied to a storage. It writes the identifier as one escaped
 * component string and reads it back from a parsed field by position.
 */
namespace prineTia.Framework
{
    public class xHL7DH
    {
        public readonly xHL7Storage Storage;

        public string NameSpaceID = string.Empty;
        public string UniversalId = string.Empty;
        public string UniversalIdType = string.Empty;

        public xHL7DH(xHL7Storage storage_)
        {
            Storage = storage_;
        }

        public string Serialize()
        {
            // When all three parts are empty, the value is written as empty text rather than as
            // bare component delimiters.
            if(NameSpaceID.Length == 0 && UniversalId.Length == 0 && UniversalIdType.Length == 0)
            {
                return string.Empty;
            }

            return xUtil.JoinComponents(Storage.ComponentDelimiter, Storage.Escape(NameSpaceID),
                Storage.Escape(UniversalId),
                Storage.Escape(UniversalIdType));
        }

        public bool Deserialize(xHL7Field field)
        {
            // One to three components set that many leading parts. Zero, or more than three,
            // components change nothing. Every count returns true.
            switch (field.Components.Count)
            {
                case 3:
                    NameSpaceID = field.Components[0];
                    UniversalId = field.Components[1];
                    UniversalIdType = field.Components[2];
                    break;
                case 2:
                    NameSpaceID = field.Components[0];
                    UniversalId = field.Components[1];
                    break;
                case 1:
                    NameSpaceID = field.Components[0];
                    break;
            }
            return true;
        }
    }
}
