/*
 * Contract for a disk-queued item: a unique id, a status and a timestamp, plus paired serialize
 * and deserialize methods over a PacketBuffer.
 */
using System;

namespace prineTia.Framework
{
    public interface IDiskQueueEntry
    {
        System.Guid DQE_EntryUid { get; set; }
        void DQE_Serialize(PacketBuffer pb);
        void DQE_Deserialize(PacketBuffer pb);

        kvStatusCode DQE_Status { get; set; }
        DateTime DQE_Timestamp { get; set; }
    }
}
