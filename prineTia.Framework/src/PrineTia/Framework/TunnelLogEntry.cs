/*
 * Disk queue entry holding a message id, a type name and a byte payload. MessageUid and Timestamp
 * read and write the explicit IDiskQueueEntry properties, so the two views always agree.
 * DQE_Serialize and DQE_Deserialize must keep the same field order: Guid, length-prefixed string,
 * Int32 length, then the bytes. Timestamp and status are not part of that written record.
 */
using System;


namespace prineTia.Framework
{
    public class TunnelLogEntry
        : IDiskQueueEntry
    {
        public Guid MessageUid 
        {
            get { return ((IDiskQueueEntry)this).DQE_EntryUid;  }
            set { ((IDiskQueueEntry)this).DQE_EntryUid = value; }
        }
        public DateTime Timestamp
        {
            get { return ((IDiskQueueEntry)this).DQE_Timestamp; }
            set { ((IDiskQueueEntry)this).DQE_Timestamp = value; }
        }
        public string ContainerXwmType { get; set; }
        public byte[] message { get; set; }

        #region IDiskQueueEntry implementation

        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        kvStatusCode IDiskQueueEntry.DQE_Status { get; set; }

        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.Write(message.Length);
            pb_.Write(message, message.Length);
        }

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            var len = pb_.ReadInt32();
            message = pb_.ReadBytes(len);
        }

        #endregion

    } // class
} // ns
