/*
 * HL7 CE data type used for the units of a result (OBX-6): identifier and text.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// Two components of a units field; only the identifier and the text are kept.
    /// </summary>
    public class xHL7UnitsInfo
    {
        public readonly xHL7Storage Storage;
        public string c01_Identifier = string.Empty;
        public string c02_Text = string.Empty;

        public xHL7UnitsInfo(xHL7Storage storage_)
        {
            Storage = storage_;
        }

        public string Serialize()
        {
            // Both parts are escaped before joining, so a text holding the component delimiter is
            // written as \S\ instead of starting a new component.
            return xUtil.JoinComponents(Storage.ComponentDelimiter, Storage.Escape(c01_Identifier), Storage.Escape(c02_Text));
        }

        public bool Deserialize(xHL7Field field)
        {
            // With no components nothing is copied and the result is false.
            if (field.Components.Count == 0)
                return false;
            c01_Identifier = field.Components[0];
            c02_Text = field.Components[1];
            return true;
        }
    }
}
