/*
 * Codes for why a wire buffer failed to parse, covering a missing header or extended header, an
 * incomplete or wrongly sized body, and six numbered extended-header checks.
 */
namespace prineTia.Framework
{
    public enum eWireParseStateError
    {
        None,
        BufferNoHeader,
        BufferNoExtHeader,
        BufferBodyIncomplete,
        BadBodySize,

        BadExtHeaderCheck1,
        BadExtHeaderCheck2,
        BadExtHeaderCheck3,
        BadExtHeaderCheck4,
        BadExtHeaderCheck5,

        BadExtHeaderCheck6
    }
}
