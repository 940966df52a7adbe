/*
 * Represents one message held in a disk queue, with an id, a timestamp, a type string and a
 * payload buffer. Only the id, type and payload are written and read back, in that order.
 */
using System;

using prineTia.Framework;

namespace prineTia.Translator.Pictus400
{
    public class PictusQueEntry : IDiskQueueEntry
    {

        /// <summary>
        /// Forwards to the explicit interface property, so MessageUid and DQE_EntryUid read and
        /// write one shared value.
        /// </summary>
        public System.Guid MessageUid { get => ((IDiskQueueEntry)this).DQE_EntryUid; set => ((IDiskQueueEntry)this).DQE_EntryUid = value; }
        public System.DateTime Timestamp { get => ((IDiskQueueEntry)this).DQE_Timestamp; set => ((IDiskQueueEntry)this).DQE_Timestamp = value; }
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
            ContainerXwmType = pb_.ReadStringWithLen();

            // The payload is read as an Int32 length followed by that many bytes, then wrapped in
            // a new PacketBuffer.
            Int32 len = pb_.ReadInt32();
            Byte[] PACKET = pb_.ReadBytes(len);
            Storage = new PacketBuffer(PACKET, false);
        }
    }
}
