/*
 * Holds one queued message for disk storage and writes it to, or reads it from, a PacketBuffer in
 * a fixed field order. The message id and timestamp live in the explicit IDiskQueueEntry
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;

namespace prineTia.Translator.Vidas30
{
    public class Vidas30QueueEntry : IDiskQueueEntry
    {
        /// <summary>
        /// MessageUid and Timestamp wrap the explicit interface properties, so both names share one
        /// stored value.
        /// </summary>
        public Guid MessageUid { get { return ((IDiskQueueEntry)this).DQE_EntryUid; } set { ((IDiskQueueEntry)this).DQE_EntryUid = value; } }
        public DateTime Timestamp { get { return ((IDiskQueueEntry)this).DQE_Timestamp; } set { ((IDiskQueueEntry)this).DQE_Timestamp = value; } }

        public string ContainerXwmType { get; set; }
        public int Count { get; set; }
        public List<string> Storage { get; set; }
        public Guid xwmMessageUid { get; set; }

        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }

        public kvStatusCode DQE_Status { get; set; }

        /// <summary>
        /// Field order must match DQE_Deserialize. Timestamp, Count and DQE_Status are not written.
        /// Storage must be non-null.
        /// </summary>
        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.Write(xwmMessageUid);
            // The length prefix is Storage.Count, not the Count property.
            pb_.Write(Storage.Count);
            foreach(string str in Storage) { pb_.WriteStringWithLen(str); }
        }

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            xwmMessageUid = pb_.ReadGuid();
            // Count takes the stored length prefix. For example, a prefix of 2 reads two strings.
            Count = pb_.ReadInt32();
            Storage = new List<string>();
            for(int i = 0; i < Count; i++) { Storage.Add(pb_.ReadStringWithLen()); }
        }
    }
}
