/*
 * Holds why parsing a wire buffer stopped. Entries run from missing header and body through six
 * numbered header checks.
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
        /// <summary>
        /// Check1 to Check6 are 5 to 10; inserting a member above them shifts all six.
        /// </summary>
        BadExtHeaderCheck1,
        BadExtHeaderCheck2,
        BadExtHeaderCheck3,
        BadExtHeaderCheck4,
        BadExtHeaderCheck5,
        BadExtHeaderCheck6
    }
}
