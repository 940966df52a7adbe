/*
 * Holds one queued message for a disk queue and converts it to and from a PacketBuffer.
 * Serializing and deserializing must use the same field order: the message uid, then the type
 * string, then the storage.
 */
using prineTia.Framework;
using System;
using System.Collections.Generic;

namespace prineTia.Translator.Panther
{
    public class PantherQueueEntry : IDiskQueueEntry
    {
        /// <summary>
        /// Public alias over the explicitly implemented interface uid, so both names read and write
        /// the same value.
        /// </summary>
        public Guid MessageUid { get { return ((IDiskQueueEntry)this).DQE_EntryUid; } set { ((IDiskQueueEntry)this).DQE_EntryUid = value; } }
        public DateTime Timestamp { get { return ((IDiskQueueEntry)this).DQE_Timestamp; } set { ((IDiskQueueEntry)this).DQE_Timestamp = value; } }
        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        public kvStatusCode DQE_Status { get; set; }

        public String ContainerXwmType { get; set; }
        public xAstmStorage Storage { get; set; }

        public List<Guid> GuidList { get; set; }
        /// <summary>
        /// Timestamp, DQE_Status and GuidList are never written, and Storage must be set before
        /// this runs.
        /// </summary>
        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            Storage.Serialize(pb_);
        }

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            // A new storage object is created on each read, replacing any storage the entry
            // already held.
            Storage = new xAstmStorage();
            Storage.Deserialize(pb_, true);
        }
    }
}
