/*
 * Lets any record be stored in a disk queue, keyed by a Guid with a status and timestamp.
 */
using System;

namespace prineTia.Framework
{
    public interface IDiskQueueEntry
    {
        Guid      DQE_EntryUid { get; set; }
        kvStatusCode    DQE_Status   { get; set; }
        DateTime  DQE_Timestamp { get; set; }
        /// <summary>
        /// DQE_Deserialize must read fields in exactly the order this method writes them.
        /// </summary>
        void      DQE_Serialize   (PacketBuffer   pb);
        void      DQE_Deserialize (PacketBuffer   pb);
    }
}
