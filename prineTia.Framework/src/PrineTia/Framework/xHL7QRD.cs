/*
 * QRD segment (original-style query definition); see xHL7UnparsedSegment.
 */
namespace prineTia.Framework {

    public class xHL7QRD : xHL7UnparsedSegment {
        public const string id = "QRD";

        public xHL7QRD(xHL7Storage storage_) : base(storage_, id) {}
    }
}
