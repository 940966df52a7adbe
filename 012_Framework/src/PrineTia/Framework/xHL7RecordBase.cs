/*
 * Base of the HL7 segment classes: the storage the segment belongs to (delimiters, date format,
 * error list) and whether trailing empty fields are left off when the segment is written.
 */
namespace prineTia.Framework
{
    public class xHL7RecordBase
    {
        public readonly xHL7Storage Storage;
        public bool TrimBlankFields = true;

        public xHL7RecordBase(xHL7Storage storage_)
        {
            Storage = storage_;
        }
    }
}
