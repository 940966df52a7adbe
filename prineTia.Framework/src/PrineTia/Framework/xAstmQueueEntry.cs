/*
 * Holds three pieces of the link: xAstmQueueEntry persists one message in a disk queue, a small
 * extension turns a byte count into an eAstm1381FrameSize, and xAstm1381Frame is one wire frame.
 * MakeFrames cuts a serialized message into frames for sending, Serialize writes a frame in wire
 * form, and SerializeDataOnly gives just its text, which the receive path joins back into records.
 */
using System;
using System.Runtime.InteropServices;

namespace prineTia.Framework
{
    public class xAstmQueueEntry : IDiskQueueEntry
    {
        // IDiskQueueEntry Interface Members.
        public Guid MessageUid { get => ((IDiskQueueEntry)this).DQE_EntryUid; set => ((IDiskQueueEntry)this).DQE_EntryUid = value; }
        /// <summary>
        /// The public properties forward to the explicit IDiskQueueEntry ones, so both views share
        /// one value.
        /// </summary>
        public DateTime Timestamp { get => ((IDiskQueueEntry)this).DQE_Timestamp; set => ((IDiskQueueEntry)this).DQE_Timestamp = value; }
        public kvStatusCode Status { get => ((IDiskQueueEntry)this).DQE_Status; set => ((IDiskQueueEntry)this).DQE_Status = value; }
        // Instance Members.
        public string ContainerXwmType { get; set; }
        public xAstmStorage Storage { get; set; }

        // IDiskQueueEntry Explicit Interface Implementations.
        Guid IDiskQueueEntry.DQE_EntryUid { get; set; }
        DateTime IDiskQueueEntry.DQE_Timestamp { get; set; }
        kvStatusCode IDiskQueueEntry.DQE_Status { get; set; }

        /// <summary>
        /// Writes MessageUid, the length-prefixed ContainerXwmType and then the storage;
        /// DQE_Deserialize reads them back in this same order. Timestamp and Status are not part of
        /// this layout.
        /// </summary>
        void IDiskQueueEntry.DQE_Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(ContainerXwmType);
            Storage.Serialize(pb_);
        }

        void IDiskQueueEntry.DQE_Deserialize(PacketBuffer pb_)
        {
            MessageUid                = pb_.ReadGuid();
            ContainerXwmType          = pb_.ReadStringWithLen();
            Storage                   = new xAstmStorage();
            // The storage is rebuilt with its children, unlike the record-by-record parse on the
            // link.
            Storage.Deserialize(pb_, fReadChildren_: true);
        }
    }

    public static class eAstm1381FrameSizeExtensions
    {
        /// <summary>
        /// The receiver value is not used; the enum simply carries the byte count, so
        /// eAstm1381FrameSize.Custom.Bytes(128) yields a size of 128.
        /// </summary>
        public static eAstm1381FrameSize Bytes(this eAstm1381FrameSize fs_, int bytes_) => (eAstm1381FrameSize)bytes_;
    }

    public class xAstm1381Frame
    {
        // Instance Members.
        public Guid Uid { get; } = Guid.NewGuid();

        public int frameNr = 0;                   // ASTM-1381 requires 0-7
        public PacketBuffer Buffer = new PacketBuffer();
        public eAstmControlChar frameTerm = eAstmControlChar.NUL;
        public byte checkSum = 0;
        public bool wasAcknowledged = false;

        public xAstm1381Frame() { }

        /// <summary>
        /// Used by the parser; the data array becomes the frame text.
        /// </summary>
        public xAstm1381Frame(byte[] data_, int frameNr_, eAstmControlChar frameTerm_, byte checkSum_)
        {
            System.Diagnostics.Debug.Assert(frameTerm_ == eAstmControlChar.ETB || frameTerm_ == eAstmControlChar.ETX, "Invalid frame terminator");
            Buffer.Attach(data_);
            frameNr = frameNr_;
            frameTerm = frameTerm_;
            checkSum = checkSum_;
        }

        /// <summary>
        /// Writes the full wire form; frameNr prints as one digit because it stays within 0-7, and
        /// the checksum goes out as two hex characters, high nibble first.
        /// </summary>
        public PacketBuffer Serialize(PacketBuffer pb_)
        {
            pb_.Write((byte)eAstmControlChar.STX);                                    // Prefix
            pb_.WriteString(frameNr.ToString());                            // {ASCII +'0'}
            pb_.Write(Buffer, 0, Buffer.Length);                            // Req 'Text' 

            pb_.Write((byte)frameTerm);                                     
            pb_.WriteString(xAstmUtil.IntToHexChar(checkSum >> 4) + xAstmUtil.IntToHexChar(checkSum & 0xf));    // {ASCII (2)}
            pb_.Write((byte)0x0d);                                          // [CR]
            pb_.Write((byte)0x0A);                                          // [LF]

            return pb_;
        }

        public PacketBuffer SerializeDataOnly(PacketBuffer pb_)
        {
            pb_.Write(Buffer, 0, Buffer.Length);                            // Req 'Text' 
            return pb_;
        }

        /// <summary>
        /// Each frame takes bytes until the size limit is passed or, unless FillBuffer is set, a
        /// record delimiter has been written. A frame ends with ETX when the stream is used up or
        /// its last byte is a record delimiter, otherwise with ETB so the receiver keeps
        /// collecting.
        /// </summary>
        public static System.Collections.Generic.List<xAstm1381Frame> MakeFrames(eAstm1381FrameSize frameSize_, byte recordDelimiter_, PacketBuffer pb_, eAstm1381FrameFlags opts_)
        {
            System.Diagnostics.Debug.Assert(frameSize_ != eAstm1381FrameSize.Custom, "Call Bytes() extension method to specify actual frame size");

            System.Collections.Generic.List<xAstm1381Frame> frames = new System.Collections.Generic.List<xAstm1381Frame>();
            int frameNr = 0;
            int bytesInFrame;
            int maxFrameSize      = (int)frameSize_;

            while (!pb_.AtEndOfStream)
            {
                xAstm1381Frame frame = new xAstm1381Frame();

                frames.Add(frame);
                bytesInFrame = 0;
                byte b = 0;
                while (!pb_.AtEndOfStream)
                {
                    b = pb_.ReadByte();
                    frame.Buffer.Write(b);

                    if (++bytesInFrame > maxFrameSize)
                    {
                        break;
                    }
                    if (b == recordDelimiter_ && !opts_.Has(eAstm1381FrameFlags.FillBuffer))
                    {
                        break;
                    }
                }
                // Numbers run 1..7, 0, 1, so the eighth frame is 0 and the ninth is 1.
                frame.frameNr         = (++frameNr ) % 8; // Starts at 1.
                frame.frameTerm       = (pb_.AtEndOfStream || b == recordDelimiter_) ? eAstmControlChar.ETX : eAstmControlChar.ETB;
                // The checksum is computed from the text together with the frame number and
                // terminator.
                frame.checkSum        = xAstmUtil.ChecksumMod256(frame.Buffer.RawUnsafeBuffer, 0, frame.Buffer.Length, frame.frameNr, frame.frameTerm);
            }

            return frames;
        }
    }
}
