/*
 * QAK segment (query acknowledgement); see xHL7UnparsedSegment.
 */
namespace prineTia.Framework {

    public class xHL7QAK : xHL7UnparsedSegment {
        public const string id = "QAK";

        public xHL7QAK(xHL7Storage storage_) : base(storage_, id) {}
    }
}
