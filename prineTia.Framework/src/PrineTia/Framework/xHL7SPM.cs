/*
 * SPM segment (specimen); see xHL7UnparsedSegment.
 */
namespace prineTia.Framework {

    public class xHL7SPM : xHL7UnparsedSegment {
        public const string id = "SPM";

        public xHL7SPM(xHL7Storage storage_) : base(storage_, id) {}
    }
}
