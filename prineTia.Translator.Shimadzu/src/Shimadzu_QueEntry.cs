/*
 * Holds one received result frame for the disk-backed result queue. MessageUid and Timestamp are
 * stored in the explicit IDiskQueueEntry properties, so the queue and callers see the same values.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.Shimadzu
{
    public class Shimadzu_QueEntry : IDiskQueueEntry
    {
        public Guid MessageUid { get => ((IDiskQueueEntry)this).DQE_EntryUid; set => ((IDiskQueueEntry)this).DQE_EntryUid = value; }
        public DateTime Timestamp { get => ((IDiskQueueEntry)this).DQE_Timestamp; set => ((IDiskQueueEntry)this).DQE_Timestamp = value; }
        public string ContainerXwmType { get; set; }

        public PacketBuffer Storage { get; set; }
       
        #region IDiskQueueEntry

        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }

        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
       
        public kvStatusCode DQE_Status { get; set; }

        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            // Only the uid, container type and frame bytes are persisted, so Timestamp and
            // DQE_Status come back as defaults after a reload.
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.WriteBlobWithLen(Storage);
        }

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();

            ContainerXwmType = pb_.ReadStringWithLen();
            if (Storage == null) Storage = new PacketBuffer();
            // Reads a 32-bit length, then that many bytes, appending them to Storage in the same
            // order DQE_Serialize wrote the fields.
            Storage.Write(pb_.ReadBytes(pb_.ReadInt32()));
        }


        #endregion
    }
}
