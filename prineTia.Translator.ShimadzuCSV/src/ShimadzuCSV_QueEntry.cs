/*
 * Stores one queued message for a disk-backed queue: a message id, a container type name and a
 * payload buffer. MessageUid and Timestamp forward to the explicitly implemented interface
 * properties. DQE_Serialize writes the id, the type string and the payload, and DQE_Deserialize
 * must read them back in that same order. Timestamp and DQE_Status are not written.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.ShimadzuCSV {
    /// <summary>
    /// Summary description for ShimadzuCSVQueEntry
    /// </summary>
    public class ShimadzuCSV_QueEntry : IDiskQueueEntry {
        public Guid MessageUid {
            get { return ((IDiskQueueEntry)this).DQE_EntryUid; }
            set { ((IDiskQueueEntry)this).DQE_EntryUid = value; }
        }

        public DateTime Timestamp {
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
            pb_.Write(this.MessageUid);
            pb_.WriteStringWithLen(this.ContainerXwmType);
            pb_.WriteBlobWithLen(this.Storage);
        }

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            this.MessageUid = pb_.ReadGuid();
            // The string comes back as an Int32 byte count followed by that many UTF-8 bytes.
            var str = pb_.ReadInt32();
            this.ContainerXwmType = System.Text.Encoding.UTF8.GetString(pb_.ReadBytes(str));
            // The payload is appended to the existing Storage buffer, or to a new one if none is
            // set.
            if (this.Storage == null) this.Storage = new PacketBuffer();
            this.Storage.Write(pb_.ReadBytes(pb_.ReadInt32()));
        }
    }
}
