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

        /// <summary>
        /// Skips white space, then reads the segment id id_ and the field delimiter after it; false,
        /// with an error in the storage, when the next segment is not id_.
        /// </summary>
        protected bool ReadSegmentId(PacketBuffer pb_, string id_)
        {
            pb_.ConsumeWhitespace();

            var segType = pb_.PeekString(3);
            if (segType != id_)
            {
                Storage.ErrorList.Add(string.Format("Expected record id '{0}', read '{1}'", id_, segType));
                return false;
            }
            pb_.ReadStringWithLen(3);

            if (!pb_.AtEndOfStream && pb_.PeekByte() == Storage.FieldDelimiter)
                pb_.ReadByte();
            return true;
        }

        /// <summary>
        /// Writes the segment: its id, the field delimiter, fields_ and the record delimiter(s).
        /// </summary>
        protected void WriteSegment(PacketBuffer pb_, string id_, string fields_)
        {
            pb_.WriteString(id_);
            pb_.Write(Storage.FieldDelimiter);
            pb_.WriteString(fields_);
            pb_.Write(Storage.RecordDelimiter);
            if (Storage.RecordDelimiter1 != 0) pb_.Write(Storage.RecordDelimiter1);
        }
    }
}
