/*
 * Holds one queued Envoy message as a disk queue entry that can be written to and read back from a
 * PacketBuffer. The public MessageUid and Timestamp properties forward to the explicit
 * IDiskQueueEntry members, so the queue and other callers read and write the same values.
 */
using System;

using prineTia.Framework;


namespace prineTia.Translator.Envoy500
{
    /******************************************************************************
     * EnvoyQueEntry.
     */
    /// <summary>
    /// This is the disk queue entry sent through the Envoy.
    /// </summary>
    /// <seealso cref="prineTia.Framework.IDiskQueueEntry" />
    public class EnvoyQueEntry : IDiskQueueEntry
    {
        /******************************************************************************
         * Properties.
         */
        public Guid MessageUid { get { return ((IDiskQueueEntry)this).DQE_EntryUid; } set { ((IDiskQueueEntry)this).DQE_EntryUid = value; } }
        /// <summary>
        /// The explicit interface members can only be reached through an IDiskQueueEntry cast, so
        /// this wrapper exposes the timestamp to ordinary callers.
        /// </summary>
        public DateTime Timestamp { get { return ((IDiskQueueEntry)this).DQE_Timestamp; } set { ((IDiskQueueEntry)this).DQE_Timestamp = value; } }



        /******************************************************************************
         * Fields.
         */
        public string ContainerXwmType { get; set; }
        public string Storage { get; set; }




        /******************************************************************************
         * IDiskQueueEntry Implementation.
         */
        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        public kvStatusCode DQE_Status { get; set; }

        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            // The write order (uid, type, storage) must match the read order in DQE_Deserialize,
            // because the buffer has no field markers.
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.WriteStringWithLen(Storage);
        }
        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            // Timestamp and DQE_Status are not part of the stream, so they keep their current
            // values after deserializing.
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            Storage = pb_.ReadStringWithLen();
        }
    }
}
