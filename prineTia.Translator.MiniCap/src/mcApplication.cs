/*
 * Defines the fixed three-byte replies the translator sends to the instrument, and the parser that
 * pulls the program code and sample ID out of an order-request frame.
 */
using System;
using prineTia.Framework;

namespace prineTia.Translator.MiniCap
{
    public class mcMsg2
    {
        public byte[] Msg2 = new byte[] { 0x02, 0x06,0x03 }; //<STX>00/6<ETX>

        public PacketBuffer serialize()
        {
            PacketBuffer pb = new PacketBuffer(Msg2, false);
            return pb;
        }
    }
    public class mcMsg4
    {
        public byte[] Msg2 = new byte[] { 0x02, 0x15, 0x03 }; //<STX>15<ETX>

        public PacketBuffer serialize()
        {
            PacketBuffer pb = new PacketBuffer(Msg2, false);
            return pb;
        }
    }

    public class mcMsg6
    {
        public string code;
        public string sampleID;

        /// <summary>
        /// Returns a new instance and leaves the receiver unchanged, so callers must use the
        /// returned object.
        /// </summary>
        public mcMsg6 deSerailize(PacketBuffer pb_)
        {
            mcMsg6 returnMsg6 = new mcMsg6();
            returnMsg6.code = pb_.GetRangeCopyAsString(1,1);
            // The sample ID is trimmed here, and the caller also trims the queued ID before
            // comparing, so padding on either side does not stop a match.
            returnMsg6.sampleID = pb_.GetRangeCopyAsString(2, 15).Trim(); ;

            return returnMsg6;
        }
    }

    public class mcMsg7
    {
        public byte[] Msg7 = new byte[] { 0x02,0x04,0x03 }; //<STX>04<ETX>

        public PacketBuffer serialize()
        {
            PacketBuffer pb = new PacketBuffer(Msg7, false);
            return pb;
        }
    }
}
