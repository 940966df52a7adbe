/*
 * An HL7 message kept as its segment lines (no parsing), with the uid and the status text of its
 * passage through a tunnel or log. Serialize writes it as a blob for wire messages and logs;
 * SerializeToWireFormat writes the lines framed for MLLP (VT, lines ended by CR, FS CR).
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework
{
    public class HL7StringStorage
    {
        public Guid MessageUid = Guid.Empty;
        public string Status = string.Empty;
        public List<string> Lines = new List<string>();

        public HL7StringStorage()
        {
        }

        public HL7StringStorage(List<string> lines_)
        {
            Lines = new List<string>(lines_);
        }

        public PacketBuffer Serialize(PacketBuffer pb_)
        {
            pb_.Write(MessageUid);
            pb_.WriteStringWithLen(Status);
            pb_.Write(Lines.Count);
            foreach (var line in Lines)
                pb_.WriteStringWithLen(line);
            return pb_;
        }

        public void Deserialize(PacketBuffer pb_)
        {
            MessageUid = pb_.ReadGuid();
            Status = pb_.ReadStringWithLen();
            int count = pb_.ReadInt32();
            Lines = new List<string>(count);
            for (int i = 0; i < count; i++)
                Lines.Add(pb_.ReadStringWithLen());
        }

        public PacketBuffer SerializeToWireFormat(PacketBuffer pb_)
        {
            pb_.Write((byte)0x0B);
            foreach (var line in Lines)
            {
                pb_.WriteString(line);
                pb_.Write((byte)0x0D);
            }
            pb_.Write((byte)0x1C);
            pb_.Write((byte)0x0D);
            return pb_;
        }
    }
}
