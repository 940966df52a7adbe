/*
 * Holds one queued print job, its message uid and label text, and writes it to or reads it from a
 * PacketBuffer so the disk-backed queue can keep jobs across restarts.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.LabelPrinter
{
    public class LabelPrinterQueueEntry : IDiskQueueEntry
    {
        #region IDiskQueueEntry

        /// <summary>
        /// Forwards to the explicit interface property, so MessageUid and DQE_EntryUid share one
        /// stored value; Timestamp below works the same way.
        /// </summary>
        public Guid MessageUid
        {
            get { return ((IDiskQueueEntry)this).DQE_EntryUid; }
            set { ((IDiskQueueEntry)this).DQE_EntryUid = value; }
        }

        public DateTime Timestamp
        {
            get { return ((IDiskQueueEntry)this).DQE_Timestamp; }
            set { ((IDiskQueueEntry)this).DQE_Timestamp = value; }
        }

        public String ContainerXwmType { get; set; }
        public String Storage { get; set; }


        #endregion

        #region IDiskQueueEntry

        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        public kvStatusCode DQE_Status { get; set; }

        /// <summary>
        /// Writes the uid, the type name and Storage in that order; Timestamp and DQE_Status are
        /// not written, so they come back at their defaults after a reload.
        /// </summary>
        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(this.MessageUid);
            pb_.WriteStringWithLen(this.ContainerXwmType);
            pb_.WriteStringWithLen(this.Storage);
        }

        /// <summary>
        /// Reads fields in exactly the order DQE_Serialize writes them; changing one method without
        /// the other misreads entries already on disk.
        /// </summary>
        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            this.MessageUid = pb_.ReadGuid();
            this.ContainerXwmType = pb_.ReadStringWithLen();
            this.Storage = pb_.ReadStringWithLen();
        }

        #endregion
    }

}
