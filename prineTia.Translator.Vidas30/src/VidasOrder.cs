/*
 * Builds an outgoing frame in a PacketBuffer. The constructor writes STX and RS, callers append
 * data, and checkSum ends the frame with GS, a two-digit hex mod-256 checksum and CR LF. The flags
 * dictionary must hold the STX, RS and GS keys.
 */
using System.Collections.Generic;
using prineTia.Framework;

namespace prineTia.Translator.Vidas30
{
    /// <summary>
    /// Provides a way to construct OrderBuffer.
    /// </summary>
    public class VidasOrder
    {
        Dictionary<string, bool> crlf_term = null;

        private PacketBuffer m_pb = new PacketBuffer();
        public PacketBuffer OrderBuffer { get { return m_pb; } }
        public VidasOrder(Dictionary<string, bool> crlf_term_)
        {
            crlf_term = crlf_term_;
            // Both branches end with 0x1E (RS). With the STX flag set, the frame starts STX CR LF
            // RS.
            if (crlf_term["STX"]) m_pb.Write(new byte[] { 0x02, 0x0D, 0x0A, 0x1E });
            else m_pb.Write(new byte[] { 0x02, 0x1E });
            if (crlf_term["RS"]) AddCrLf();
        }

        public void AddData(string msg) { m_pb.WriteString(msg); }
        public void AddData(byte[] data) { m_pb.Write(data); }
        
        /// <summary>
        /// Writes CR LF.
        /// </summary>
        public void AddCrLf() { m_pb.Write(new byte[] { 0x0D, 0x0A }); }

        public byte[] getRange(int idx, int count) { return m_pb.GetRangeCopy(idx, count); }

        public void checkSum()
        {
            //GS
            m_pb.Write(new byte[] { 0x1D });

            // vdx marks the byte just after GS, so any CR LF added after GS is outside the
            // checksum.
            int vdx = m_pb.Length;

            if (crlf_term["GS"])
            {
                AddCrLf();
            }

            // The checksum starts after STX and its optional CR LF. For example, a frame of 10
            // bytes through GS with the STX flag set sums 10-3=7 bytes.
            int ofst = 1;
            if (crlf_term["STX"]) ofst = 3;

            byte cksm_val = xAstmUtil.ChecksumMod256(m_pb.RawUnsafeBuffer, ofst, vdx - ofst);

            // The checksum is written as two uppercase hex digits. For example, 10 becomes "0A".
            m_pb.WriteString(cksm_val.ToString("X2"));
            m_pb.Write(new byte[] { 0x0D, 0x0A });
        }
    }
}
