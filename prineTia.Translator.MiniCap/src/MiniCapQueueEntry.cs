/*
 * Holds one queued native frame for the disk-backed list, together with the program code and
 * sample ID used for matching and the Uid of the order it came from.
 */
using System;
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.MiniCap
{
    public class MiniCapQueueEntry : IDiskQueueEntry
    {
        public Guid MessageUid { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The queue's entry Uid and timestamp map onto MessageUid and Timestamp.
        /// </summary>
        Guid IDiskQueueEntry.DQE_EntryUid { get { return MessageUid; } set { MessageUid = value; } }
        DateTime IDiskQueueEntry.DQE_Timestamp { get { return Timestamp; } set { Timestamp = value; } }

        public kvStatusCode DQE_Status { get; set; }

        public string ContainerXwmType { get; set; }

        public string SampleID { get; set; }
        public char ProgramCode { get; set; }
        /// <summary>
        /// Count is filled only when an entry is read back, and holds the frame length read from
        /// disk.
        /// </summary>
        public int Count { get; set; }

        public PacketBuffer Storage { get; set; }

        public Guid xwmMessageUid { get; set; }

        /// <summary>
        /// Writes MessageUid, type name, order Uid, sample ID, program code, frame length and frame
        /// bytes. Timestamp, status and Count are not written.
        /// </summary>
        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {

            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            pb_.Write(xwmMessageUid);
            pb_.WriteStringWithLen(SampleID);
            pb_.Write(ProgramCode);
            pb_.Write(Storage.Length);
            pb_.Write(Storage.GetRangeCopy(0, Storage.Length), Storage.Length);
         }
        /// <summary>
        /// Fields must be read in exactly the order DQE_Serialize writes them; the length prefix
        /// tells how many frame bytes follow.
        /// </summary>
        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            ContainerXwmType = pb_.ReadStringWithLen();
            xwmMessageUid= pb_.ReadGuid();
            SampleID = pb_.ReadStringWithLen();
            ProgramCode = pb_.ReadChar();
            Count = pb_.ReadInt32();
            Storage = new PacketBuffer();
            byte[] data_ = pb_.ReadBytes(Count);
            Storage.InsertRange(0, data_, Count);
        }

    }
}
