// Test helper: the instrument's end of an ASTM E1381 link over a TCP connection (ENQ, framed records, EOT).
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace prineTia.Tests
{
    public static class AstmInstrument
    {
        public const byte ENQ = 5, ACK = 6, NAK = 0x15, EOT = 4, STX = 2, ETX = 3, LF = 10;

        /// <summary>
        /// One frame: STX, frame number, the record and CR, ETX, the mod-256 checksum in hex, CR LF.
        /// </summary>
        public static byte[] Frame(int frameNr_, string record_)
        {
            string body = (frameNr_ % 8) + record_ + "\r" + (char)ETX;
            int sum = 0;
            foreach (char ch in body)
                sum += (byte)ch;
            return Encoding.ASCII.GetBytes((char)STX + body + (sum & 0xFF).ToString("X2") + "\r\n");
        }

        /// <summary>
        /// Sends the records as one message: ENQ, each record in its own frame after the ACK of
        /// the one before, then EOT. Throws when an answer is not ACK.
        /// </summary>
        public static void Send(TcpClient c_, params string[] records_)
        {
            NetworkStream s = c_.GetStream();
            s.WriteByte(ENQ);
            Expect(s, ACK);
            for (int i = 0; i < records_.Length; i++)
            {
                byte[] f = Frame(i + 1, records_[i]);
                s.Write(f, 0, f.Length);
                Expect(s, ACK);
            }
            s.WriteByte(EOT);
        }

        /// <summary>
        /// Waits for the translator's ENQ, ACKs it and each frame, and returns the records of the
        /// message once EOT comes.
        /// </summary>
        public static List<string> Receive(TcpClient c_)
        {
            NetworkStream s = c_.GetStream();
            Expect(s, ENQ);
            s.WriteByte(ACK);
            var records = new List<string>();
            var text = new StringBuilder();
            while (true)
            {
                int b = s.ReadByte();
                if (b == EOT || b < 0)
                    break;
                if (b != STX)
                    continue;
                var frame = new StringBuilder();
                while ((b = s.ReadByte()) != LF && b >= 0)
                    frame.Append((char)b);
                // frame: number, text, ETX or ETB, checksum, CR
                text.Append(frame.ToString(1, frame.Length - 5));
                s.WriteByte(ACK);
            }
            foreach (string r in text.ToString().Split('\r'))
                if (r.Length > 0)
                    records.Add(r);
            return records;
        }

        static void Expect(NetworkStream s_, byte b_)
        {
            int b = s_.ReadByte();
            if (b != b_)
                throw new Exception(string.Format("Expected 0x{0:X2}, got 0x{1:X2}", b_, b));
        }
    }
}
