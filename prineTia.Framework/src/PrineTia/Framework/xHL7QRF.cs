/*
 * QRF segment (original-style query filter); see xHL7UnparsedSegment.
 */
namespace prineTia.Framework {

    public class xHL7QRF : xHL7UnparsedSegment {
        public const string id = "QRF";

        public xHL7QRF(xHL7Storage storage_) : base(storage_, id) {}
    }
}
