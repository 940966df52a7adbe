/*
 * One HL7 v2 message: its delimiters (read from MSH when parsed), the MSH segment with every
 * segment below it, the date format its timestamps are written in, and the errors met while
 * parsing. Writes itself as segment text, or framed for MLLP (VT ... FS CR).
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace prineTia.Framework
{
    public class xHL7Storage
    {
        public char FieldDelimiter = '|';
        public char ComponentDelimiter = '^';
        public char RepeatDelimiter = '~';
        public char EscapeDelimiter = '\\';
        public char SubComponentDelimiter = '&';
        public char RecordDelimiter = '\r';
        /// <summary>
        /// A second record delimiter written after RecordDelimiter; 0 writes none.
        /// </summary>
        public char RecordDelimiter1 = (char)0;

        public string DateTimeFormat = "yyyyMMddHHmmss";
        public xHL7Header Header;
        public List<string> ErrorList = new List<string>();

        public xHL7Storage()
        {
        }

        public PacketBuffer Serialize(PacketBuffer pb_)
        {
            return Header.Serialize(pb_);
        }

        public PacketBuffer SerializeToWireFormat(PacketBuffer pb_)
        {
            pb_.Write((byte)0x0B);
            Serialize(pb_);
            pb_.Write((byte)0x1C);
            pb_.Write((byte)0x0D);
            return pb_;
        }

        public bool Deserialize(PacketBuffer pb_, bool fReadChildren_)
        {
            Header = new xHL7Header(this);
            return Header.Deserialize(pb_, fReadChildren_);
        }

        /// <summary>
        /// Replaces every delimiter in value_ by its escape sequence (\F\ \S\ \R\ \E\ \T\).
        /// </summary>
        public string Escape(string value_)
        {
            if (string.IsNullOrEmpty(value_))
                return string.Empty;

            var sb = new StringBuilder(value_.Length);
            foreach (char c in value_)
            {
                char code;
                if (c == EscapeDelimiter) code = 'E';
                else if (c == FieldDelimiter) code = 'F';
                else if (c == ComponentDelimiter) code = 'S';
                else if (c == RepeatDelimiter) code = 'R';
                else if (c == SubComponentDelimiter) code = 'T';
                else
                {
                    sb.Append(c);
                    continue;
                }
                sb.Append(EscapeDelimiter).Append(code).Append(EscapeDelimiter);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gives the delimiter an escape sequence letter stands for.
        /// </summary>
        public bool MapEscapeSequence(char code_, out char char_)
        {
            switch (code_)
            {
                case 'E': char_ = EscapeDelimiter; return true;
                case 'F': char_ = FieldDelimiter; return true;
                case 'S': char_ = ComponentDelimiter; return true;
                case 'R': char_ = RepeatDelimiter; return true;
                case 'T': char_ = SubComponentDelimiter; return true;
                default: char_ = code_; return false;
            }
        }

        /// <summary>
        /// A storage with the same delimiters, date format and MSH fields, without the segments below MSH.
        /// </summary>
        public xHL7Storage Clone()
        {
            var item = new xHL7Storage
            {
                FieldDelimiter = FieldDelimiter,
                ComponentDelimiter = ComponentDelimiter,
                RepeatDelimiter = RepeatDelimiter,
                EscapeDelimiter = EscapeDelimiter,
                SubComponentDelimiter = SubComponentDelimiter,
                RecordDelimiter = RecordDelimiter,
                RecordDelimiter1 = RecordDelimiter1,
                DateTimeFormat = DateTimeFormat
            };
            if (Header != null)
                item.Header = Header.Clone(item);
            return item;
        }
    }
}
