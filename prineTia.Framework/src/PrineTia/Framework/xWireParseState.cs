/*
 * Gathers the bytes of a wire stream until one whole message ([kvMessageType:1][length:int32 LE]
 * [body]) is there, and hands out its type and its body.
 */
using System;

namespace prineTia.Framework
{
    public class xWireParseState
    {
        const int c_headerSize = 5;

        private PacketBuffer m_data = new PacketBuffer();
        private int m_bodyLength;

        public kvMessageType MessageType { get; private set; }
        /// <summary>
        /// The body of the message TryParseHeader found, read from its start.
        /// </summary>
        public PacketBuffer m_buf { get; private set; }

        public void AppendData(PacketBuffer pb_)
        {
            m_data.SeekWrite(0, System.IO.SeekOrigin.End);
            m_data.Write(pb_, pb_.ReadPosition, pb_.Length - pb_.ReadPosition);
        }

        public bool TryParseHeader()
        {
            m_buf = null;
            if (m_data.Length < c_headerSize)
                return false;
            MessageType = (kvMessageType)m_data[0];
            m_bodyLength = m_data[1] | (m_data[2] << 8) | (m_data[3] << 16) | (m_data[4] << 24);
            if (m_bodyLength < 0)
            {
                m_data.Clear();
                return false;
            }
            if (m_data.Length < c_headerSize + m_bodyLength)
                return false;
            m_buf = new PacketBuffer(m_data.GetRangeCopy(c_headerSize, m_bodyLength), false);
            return true;
        }

        /// <summary>
        /// Drops the message TryParseHeader found; the bytes after it stay for the next one.
        /// </summary>
        public void RemoveMessage()
        {
            if (m_buf == null)
                return;
            m_data.RemoveRange(0, c_headerSize + m_bodyLength);
            m_data.ReadPosition = 0;
            m_buf = null;
        }
    }
}
