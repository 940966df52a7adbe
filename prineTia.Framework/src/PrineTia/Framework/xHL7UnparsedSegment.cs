/*
 * Base of the segments whose fields no caller reads (QAK, QRD, QRF, QPD, RCP, SPM): the text after
 * the segment id is kept as received and written back unchanged.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework {

    public class xHL7UnparsedSegment : xHL7RecordBase {
        private readonly string m_id;
        public string Fields = string.Empty;

        protected xHL7UnparsedSegment(xHL7Storage storage_, string id_) : base(storage_) {
            m_id = id_;
        }

        public PacketBuffer Serialize(PacketBuffer pb_) {
            WriteSegment(pb_, m_id, Fields);
            return pb_;
        }

        public bool Deserialize(PacketBuffer pb_) {
            try {
                if (!ReadSegmentId(pb_, m_id))
                    return false;

                var lb = new List<byte>();
                while (!pb_.AtEndOfStream && !Extensions.IsRecordDelimiter((char)pb_.PeekByte(), Storage))
                    lb.Add(pb_.ReadByte());
                Fields = PacketEncoding.GetString(lb);
                pb_.ConsumeRecord(Storage);
                return true;
            }
            catch (Exception e) {
                Storage.ErrorList.Add("Exception: " + e.Message);
                return false;
            }
        }
    }
}
