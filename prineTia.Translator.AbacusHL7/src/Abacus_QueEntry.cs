/*
 * A disk-queue entry that holds one received HL7 frame with its id and time. DQE_Serialize writes
 * only the message uid, the length-prefixed type string and the length-prefixed Storage blob, so
 * Timestamp and DQE_Status are not written. DQE_Deserialize must read the same fields in the same
 * order.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.AbacusHL7
{
    public class Abacus_QueEntry : IDiskQueueEntry
    {
        public Guid MessageUid
        {
            get { return ((IDiskQueueEntry)this).DQE_EntryUid; }
            set { ((IDiskQueueEntry)this).DQE_EntryUid = value; }
        }

        public DateTime Timestamp
        {
            get { return ((IDiskQueueEntry)this).DQE_Timestamp; }
            set { ((IDiskQueueEntry)this).DQE_Timestamp = value; }
        }

        public string ContainerXwmType { get; set; }

        public PacketBuffer Storage { get; set; }

        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }

        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }

        public kvStatusCode DQE_Status { get; set; }

        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.WriteBlobWithLen(Storage);
        }

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            // The type string is read as an Int32 byte count followed by that many bytes decoded
            // as UTF-8, so this has to stay in step with WriteStringWithLen in DQE_Serialize.
            Int32 count = pb_.ReadInt32();
            ContainerXwmType = System.Text.Encoding.UTF8.GetString(pb_.ReadBytes(count));
            // The blob is written into Storage after any bytes it already holds. A new buffer is
            // created only when none was set.
            if (Storage == null) Storage = new PacketBuffer();
            Storage.Write(pb_.ReadBytes(pb_.ReadInt32()));
        }
    }//eoc
}
