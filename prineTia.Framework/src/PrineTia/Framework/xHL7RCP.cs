/*
 * RCP segment (response control parameter); see xHL7UnparsedSegment.
 */
namespace prineTia.Framework {

    public class xHL7RCP : xHL7UnparsedSegment {
        public const string id = "RCP";

        public xHL7RCP(xHL7Storage storage_) : base(storage_, id) {}
    }
}
