/*
 * Round-trips a test login message through its wire format. It serializes the message and reads
 * back the leading message-type byte and the Int32 after it. The rest of the buffer, from offset
 * 5, goes to the base-class deserializer.
 */
using System;

namespace prineTia.Framework.Scratch
{
    public class prineTia_scratchpad
    {
        public static void Run1()
        {
            xwmLogin xwm = new xwmLogin()
            {
                MessageUid = Guid.NewGuid(),
                fWantAck = true,
                SendingEntityUidType = kvKey.EngineUID,
                SendingEntityUid = Guid.NewGuid(),
                SendingEntityName = "test code",
                HeartbeatInterval = 42,
            };

            byte[] data = xwm.Serialize();
            PacketBuffer pb = new PacketBuffer(data, false);

            kvMessageType kvCmd = (kvMessageType)pb.ReadByte();
            int txLenPayload = pb.ReadInt32();
            xWireMessageBase xwmRc =
                xWireMessageBase.Deserialize(kvCmd, pb);
        }
    }
}
