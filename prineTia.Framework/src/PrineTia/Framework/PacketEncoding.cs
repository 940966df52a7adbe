/*
 * Provides the one text encoding for packet strings: every PacketBuffer string read and write goes
 * through these wrappers around a static Encoding set to code page 437. That is a single-byte code
 * page, so each character takes exactly one byte.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace prineTia.Framework
{
    public class PacketEncoding
    {
        /// <summary>
        /// Encoding that all string transportation will adopt
        /// </summary>
        public static Encoding StringEncoding = Encoding.GetEncoding(437);

        /// <summary>
        /// Allow people to change the storage and transportation Encoding.
        /// </summary>
        public static string GetString(List<byte> bytes_)
        {
            return StringEncoding.GetString(bytes_.ToArray());
        }
        public static string GetString(byte[] bytes_)
        {
            return StringEncoding.GetString(bytes_);
        }

        public static string GetString(byte[] bytes_, int index_, int count_)
        {
            return StringEncoding.GetString(bytes_, index_, count_);
        }

        /// <summary>
        /// StringEncoding is static, so changing it affects every later call.
        /// </summary>
        public static byte[] GetBytes(string data_)
        {
            return StringEncoding.GetBytes(data_);
        }
    }
}
