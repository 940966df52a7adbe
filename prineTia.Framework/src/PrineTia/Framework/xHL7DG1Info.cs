/*
 * HL7 CE data type used for a diagnosis (DG1-3, FT1-19): code, description and coding system.
 */
namespace prineTia.Framework
{
    /// <summary>
    /// A diagnosis triple that implements xIHL7Serializable. For that reason its Serialize takes an
    /// instructions argument, unlike the other component types, whose Serialize takes none.
    /// </summary>
    public class xHL7DG1Info : xIHL7Serializable
    {
        public readonly xHL7Storage Storage;
        public string c01_Code = string.Empty;
        public string c02_Description = string.Empty;
        public string c03_CodingSystem = string.Empty;

        public xHL7DG1Info(xHL7Storage storage_)
        {
            Storage = storage_;
        }

        /// <summary>
        /// The instructions argument is not used. The result is the three escaped components joined
        /// by the storage's component delimiter.
        /// </summary>
        public string Serialize(eAstmSerializeInstructions instructions)
        {
            return xUtil.JoinComponents(Storage.ComponentDelimiter, Storage.Escape(c01_Code), Storage.Escape(c02_Description),
                                            Storage.Escape(c03_CodingSystem));
        }

        /// <summary>
        /// An empty component list gives false and keeps the earlier values. Otherwise indexes 0 to
        /// 2 are copied to code, description and coding system.
        /// </summary>
        public bool Deserialize(xHL7Field field)
        {
            if (field.Components.Count == 0)
                return false;
            c01_Code = field.Components[0];
            c02_Description = field.Components[1];
            c03_CodingSystem = field.Components[2];
            return true;
        }
    }
}
