/*
 * A disk queue / log entry holding an HL7 message as lines (HL7StringStorage).
 */
using System;

namespace prineTia.Framework
{
    /// <summary>
    /// The public MessageUid and Timestamp read and write the explicit interface properties, so
    /// each has a single backing value.
    /// </summary>
    public class HL7LogEntry : IDiskQueueEntry
    {
        // IDiskQueueEntry Interface Members.
        public Guid MessageUid { get => ((IDiskQueueEntry)this).DQE_EntryUid; set => ((IDiskQueueEntry)this).DQE_EntryUid = value; }
        public DateTime Timestamp { get => ((IDiskQueueEntry)this).DQE_Timestamp; set => ((IDiskQueueEntry)this).DQE_Timestamp = value; }
        // Instance Members.
        public string ContainerXwmType { get; set; }
        public HL7StringStorage Storage { get; set; }

        // IDiskQueueEntry Explicit Interface Implementations.
        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        kvStatusCode IDiskQueueEntry.DQE_Status { get; set; }

        /// <summary>
        /// Writes the uid, then the type string, then the storage. Timestamp and Status are not
        /// written, and Storage must not be null here. DQE_Deserialize must read the fields back in
        /// this same order.
        /// </summary>
        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            Storage.Serialize(pb_);
        }

        /// <summary>
        /// Always builds a new HL7StringStorage, replacing any storage the entry already held.
        /// </summary>
        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            Storage = new HL7StringStorage();
            Storage.Deserialize(pb_);
        }
    }
}
