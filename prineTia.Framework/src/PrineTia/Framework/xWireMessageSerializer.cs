/*
 * Base of every wire message: writes and reads its fields as tagged values. A message is framed as
 * [kvMessageType:1][body length:int32 LE][body]; each value in the body is a kvDataType tag byte
 * followed by the value, so a reader that meets another type than it expects stops with
 * Errors.WireMessage_UnexpectedDataType.
 */
using System;

namespace prineTia.Framework
{
    /// <summary>
    /// Writing goes through the instance buffer m_pb, while every read is static and takes its
    /// PacketBuffer, positioned at the next tagged value, as an argument.
    /// </summary>
    public abstract class xWireMessageSerializer
    {
        /// <summary>
        /// Null after FinalizeMessage, so each Serialize needs a fresh buffer in m_pb before its
        /// first write.
        /// </summary>
        protected PacketBuffer m_pb;

        public abstract object Clone();
        public abstract byte[] Serialize();
        protected abstract void SerializeDerived();
        protected abstract void DeserializeDerived(PacketBuffer pb_);

        /// <summary>
        /// Fills the body length into the frame header and hands the frame out; the next
        /// Serialize starts a new buffer.
        /// </summary>
        protected byte[] FinalizeMessage()
        {
            // Length counts the five header bytes (type plus int32), so a 25-byte frame gets a
            // body length of 20.
            int length = m_pb.Length;
            // Offset 1 is just past the type byte, where write(kvMessageType) left the zero
            // placeholder.
            m_pb.SeekWrite(1, System.IO.SeekOrigin.Begin);
            m_pb.Write(length - 5);
            // Copies up to the saved length, not to the write position, which now sits at 5 after
            // the length was patched.
            byte[] ab = m_pb.GetRangeCopy(0, length);
            m_pb = null;
            return ab;
        }

        #region write
        /// <summary>
        /// Starts the frame: the type byte and room for the body length.
        /// </summary>
        protected void write(kvMessageType value_) { m_pb.Write(value_).Write((int)0); }
        protected void write(Guid value_) { m_pb.Write(kvDataType.UID).Write(value_); }
        protected void write(string value_) { m_pb.Write(kvDataType.String).WriteStringWithLen(value_); }
        protected void write(bool value_) { m_pb.Write(kvDataType.Bool).Write(value_ ? (byte)1 : (byte)0); }
        protected void write(short value_) { m_pb.Write(kvDataType.Int16).Write(value_); }
        protected void write(int value_) { m_pb.Write(kvDataType.Int32).Write(value_); }
        /// <summary>
        /// Sent as UTC ticks in an Int64; the matching read turns them back into local time, so the
        /// original Kind is not kept.
        /// </summary>
        protected void write(DateTime value_) { m_pb.Write(kvDataType.UtcDateTime).Write(value_.ToUniversalTime().Ticks); }
        /// <summary>
        /// Each byte-sized enum from here to kvEventStatus goes out as its tag and the value cast
        /// to one byte.
        /// </summary>
        protected void write(kvKey value_) { writeByte(kvDataType.Key, (byte)value_); }
        protected void write(kvDeviceType value_) { writeByte(kvDataType.DeviceType, (byte)value_); }
        protected void write(kvStatusCode value_) { writeByte(kvDataType.StatusCode, (byte)value_); }
        protected void write(kvErrorCode value_) { writeByte(kvDataType.ErrorCode, (byte)value_); }
        protected void write(kvCommandCode value_) { writeByte(kvDataType.CommandCode, (byte)value_); }
        protected void write(kvRequestCode value_) { writeByte(kvDataType.RequestCode, (byte)value_); }
        protected void write(kvPriority value_) { writeByte(kvDataType.Priority, (byte)value_); }
        protected void write(kvEventType value_) { writeByte(kvDataType.EventType, (byte)value_); }
        protected void write(kvEventStatus value_) { writeByte(kvDataType.EventStatus, (byte)value_); }
        /// <summary>
        /// Unlike the byte-sized enums, kvQueryType is written as a full int32, and its read
        /// expects four bytes.
        /// </summary>
        protected void write(kvQueryType value_) { m_pb.Write(kvDataType.QueryType).Write((int)value_); }

        /// <summary>
        /// A blob whose size is not sent runs to the end of the message, so it must be the last
        /// field; its length is written as -1.
        /// </summary>
        protected void write(byte[] value_, bool fSendBinaryBlobSize = true)
        {
            // A null blob goes out as an empty one.
            value_ = value_ ?? new byte[0];
            // Without the size, the length field is -1 and read takes everything left in the
            // buffer.
            m_pb.Write(kvDataType.Blob).Write(fSendBinaryBlobSize ? value_.Length : -1).Write(value_);
        }

        /// <summary>
        /// The tag and an int32 count; the caller writes the items after it, and readListHeader
        /// hands the count back.
        /// </summary>
        protected void writeListHeader(int count_) { m_pb.Write(kvDataType.List).Write(count_); }

        private void writeByte(kvDataType type_, byte value_) { m_pb.Write(type_).Write(value_); }
        #endregion

        #region read
        /// <summary>
        /// Each read checks the tag byte through expect, so a derived message must read its fields
        /// in the same order and with the same types it wrote them.
        /// </summary>
        protected static void read(PacketBuffer pb_, ref Guid value_) { expect(pb_, kvDataType.UID); value_ = pb_.ReadGuid(); }
        protected static void read(PacketBuffer pb_, ref string value_) { expect(pb_, kvDataType.String); value_ = pb_.ReadStringWithLen(); }
        protected static void read(PacketBuffer pb_, ref bool value_) { expect(pb_, kvDataType.Bool); value_ = pb_.ReadByte() != 0; }
        protected static void read(PacketBuffer pb_, ref short value_) { expect(pb_, kvDataType.Int16); value_ = pb_.ReadInt16(); }
        protected static void read(PacketBuffer pb_, ref int value_) { expect(pb_, kvDataType.Int32); value_ = pb_.ReadInt32(); }
        /// <summary>
        /// Ticks are read as UTC and converted to the reader's local time: written at 12:00 on a
        /// UTC+2 machine, the value is stored as 10:00 UTC and read back as 10:00 on a UTC machine.
        /// </summary>
        protected static void read(PacketBuffer pb_, ref DateTime value_) { expect(pb_, kvDataType.UtcDateTime); value_ = new DateTime(pb_.ReadInt64(), DateTimeKind.Utc).ToLocalTime(); }
        /// <summary>
        /// The byte is cast back to the enum without checking that the value is defined.
        /// </summary>
        protected static void read(PacketBuffer pb_, ref kvKey value_) { value_ = (kvKey)readByte(pb_, kvDataType.Key); }
        protected static void read(PacketBuffer pb_, ref kvDeviceType value_) { value_ = (kvDeviceType)readByte(pb_, kvDataType.DeviceType); }
        protected static void read(PacketBuffer pb_, ref kvStatusCode value_) { value_ = (kvStatusCode)readByte(pb_, kvDataType.StatusCode); }
        protected static void read(PacketBuffer pb_, ref kvErrorCode value_) { value_ = (kvErrorCode)readByte(pb_, kvDataType.ErrorCode); }
        protected static void read(PacketBuffer pb_, ref kvCommandCode value_) { value_ = (kvCommandCode)readByte(pb_, kvDataType.CommandCode); }
        protected static void read(PacketBuffer pb_, ref kvRequestCode value_) { value_ = (kvRequestCode)readByte(pb_, kvDataType.RequestCode); }
        protected static void read(PacketBuffer pb_, ref kvPriority value_) { value_ = (kvPriority)readByte(pb_, kvDataType.Priority); }
        protected static void read(PacketBuffer pb_, ref kvEventType value_) { value_ = (kvEventType)readByte(pb_, kvDataType.EventType); }
        protected static void read(PacketBuffer pb_, ref kvEventStatus value_) { value_ = (kvEventStatus)readByte(pb_, kvDataType.EventStatus); }
        protected static void read(PacketBuffer pb_, ref kvQueryType value_) { expect(pb_, kvDataType.QueryType); value_ = (kvQueryType)pb_.ReadInt32(); }

        protected static void read(PacketBuffer pb_, ref byte[] value_)
        {
            expect(pb_, kvDataType.Blob);
            int length = pb_.ReadInt32();
            // Any negative length takes the rest of the buffer: with Length 40 and ReadPosition 30
            // after the length field, 10 bytes are read.
            value_ = pb_.ReadBytes(length < 0 ? pb_.Length - pb_.ReadPosition : length);
        }

        protected static int readListHeader(PacketBuffer pb_) { expect(pb_, kvDataType.List); return pb_.ReadInt32(); }

        private static byte readByte(PacketBuffer pb_, kvDataType type_) { expect(pb_, type_); return pb_.ReadByte(); }

        private static void expect(PacketBuffer pb_, kvDataType type_)
        {
            // The tag byte is consumed before the check, so after a mismatch the read position is
            // already past it.
            kvDataType seen = (kvDataType)pb_.ReadByte();
            if (seen != type_)
                throw new WireMessageParsingException(Errors.WireMessage_UnexpectedDataType(seen, type_));
        }
        #endregion
    }
}
