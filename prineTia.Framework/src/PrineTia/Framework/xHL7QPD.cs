/*
 * QPD segment (query parameter definition); see xHL7UnparsedSegment.
 */
namespace prineTia.Framework {

    public class xHL7QPD : xHL7UnparsedSegment {
        public const string id = "QPD";

        public xHL7QPD(xHL7Storage storage_) : base(storage_, id) {}
    }
}
