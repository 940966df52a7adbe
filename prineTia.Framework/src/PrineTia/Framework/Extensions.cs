/*
 * Reads bytes from a PacketBuffer and turns ASTM and HL7 text into field objects, alongside small
 * helpers for byte arrays, checksums, enums, events and dates. The two field readers peek one byte
 * at a time and compare it with the delimiters held by the storage object. An escape delimiter
 * hands control to ConsumeEscapeSequence, which appends decoded bytes to the same pending byte
 * list the reader is filling. Component, repeat and field delimiters close the pending text into
 * components, repeats and fields. A record delimiter ends the field but stays in the buffer, so
 * the caller can see the record end and call ConsumeRecord to step past it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
namespace prineTia.Framework
{
    public static class Extensions
    {
        /// <summary>
        /// Finds the first "&lt;?" and then the matching "?&gt;" plus its line ending, and removes
        /// that whole span from the buffer. Line endings are tried in order: LF, CRLF, CR, then
        /// none. For "&lt;?xml?&gt;\r\n&lt;a/&gt;", the LF search fails because CR sits between
        /// "?&gt;" and LF. The CRLF search then matches at 5, and the span 0 up to 5+4=9 is
        /// removed, where "&lt;a/&gt;" starts. If no "&lt;?" exists, or no "?&gt;" follows it, the
        /// buffer is left untouched.
        /// </summary>
        public static void StripXmlDeclaration(this PacketBuffer pb_, MemoryStream ms_)
        {
            int ptrStart = pb_.GetPatternPosition(@"<?", PacketEncoding.StringEncoding);

            if (ptrStart >= 0)
            {
                string patternEnd = @"?>" + '\n';
                int ptrEnd = pb_.GetPatternPosition(ptrStart, patternEnd, PacketEncoding.StringEncoding);

                if (ptrEnd < 0)
                {
                    patternEnd = @"?>" + "\r\n";
                    ptrEnd = pb_.GetPatternPosition(ptrStart, patternEnd, PacketEncoding.StringEncoding);

                    if (ptrEnd < 0)
                    {
                        patternEnd = @"?>" + '\r';
                        ptrEnd = pb_.GetPatternPosition(ptrStart, patternEnd, PacketEncoding.StringEncoding);

                        if (ptrEnd < 0)
                        {
                            patternEnd = "?>";
                            ptrEnd = pb_.GetPatternPosition(ptrStart, patternEnd, PacketEncoding.StringEncoding);
                        }
                    }
                }

                // ptrEnd is negative when nothing matched, so this test also guards the not-found
                // case. The second argument is the position just past the line ending.
                if (ptrEnd > ptrStart)
                    pb_.RemoveRange(ptrStart, ptrEnd + patternEnd.Length);
            }
        }

        /// <summary>
        /// Copy [length] bytes starting at [start].  If [start] and/or [length] is out of range, an 
        /// ArgumentOutOfRangeException is thrown.
        /// </summary>
        /// <param name="data_"></param>
        /// <param name="start_"></param>
        /// <param name="length_"></param>
        /// <returns></returns>
        public static byte[] Extract(this byte[] data_, int start_, int length_)
        {
            // start_ may equal data_.Length here, but because length_ must be at least 1, the
            // third check then throws. A zero-length extract is always rejected. Example: with a
            // length of 10, start 8 and length 3 gives 11, which is greater than 10 and throws.
            if (start_ < 0 || start_ > data_.Length)
                throw new System.ArgumentOutOfRangeException("start out of range [0 .. data.Length]");

            if (length_ < 1 || length_ > data_.Length)
                throw new System.ArgumentOutOfRangeException("length out of range [1 .. data.Length]");

            if (start_ + length_ > data_.Length)
                throw new System.ArgumentOutOfRangeException("start + length out of range [0 .. data.Length]");

            byte[] newData = new byte[length_];
            System.Buffer.BlockCopy(data_, start_, newData, 0, length_);

            return newData;
        }

        /// <summary>
        /// Returns a new array with the same bytes, so changing it never changes the source. null
        /// gives null and an empty array gives a new empty array.
        /// </summary>
        public static byte[] CloneBlob(this byte[] data_)
        {
            if (data_ == null)
                return null;

            byte[] newBlob = new byte[data_.Length];
            System.Buffer.BlockCopy(data_, 0, newBlob, 0, data_.Length);

            return newBlob;
        }

        /// <summary>
        /// Builds a dictionary where, for repeated keys, the later element overwrites the earlier
        /// one and a warning is logged for each repeat. Keys {a:1, b:2, a:3} give {a:3, b:2} and
        /// one warning. log is touched only when a duplicate appears. A null key makes the
        /// Dictionary lookup throw ArgumentNullException.
        /// </summary>
        public static Dictionary<TKey, TElement> ToDictionaryLastDuplicateWins<TSource, TKey, TElement>(this IEnumerable<TSource> source, ILogger log, Func<TSource, TKey> keySelector, Func<TSource, TElement> elementSelector)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            if (keySelector == null)
                throw new ArgumentNullException("keySelector");

            if (elementSelector == null)
                throw new ArgumentNullException("elementSelector");

            Dictionary<TKey, TElement> d = new Dictionary<TKey, TElement>();

            foreach (TSource element in source)
            {
                TKey key = keySelector(element);

                if (d.ContainsKey(key))
                {
                    log.Warning("Duplicate key detected: '" + key + "'");
                }

                d[key] = elementSelector(element);
            }

            return d;
        }

        /// <summary>
        /// Prefixes the value's text with its enum type name, so a value Red of an enum Color gives
        /// "Color.Red".
        /// </summary>
        public static string GetFullName(this Enum enum_)
        {
            return enum_.GetType().Name + "." + enum_.ToString();
        }
        /// <summary>
        /// Calls event_ with sender_ as the sender, and does nothing when it is null because there
        /// are no subscribers. DebuggerStepThrough makes the debugger step over this helper.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        public static void FireEvent<T, TArgs>(this T sender_, EventHandler<TArgs> event_, TArgs args_) where T : IEventSource where TArgs : EventArgs
        {
            //--- For thread-safety, we copy the reference to a temporary variable before
            //--- checking it for null and invoking it.

            EventHandler<TArgs> @event = event_;

            if (@event != null)
            {
                @event(sender_, args_);
            }
        }
        /// <summary>
        /// Returns the two's complement of the low 8 bits of the byte sum, so the covered bytes
        /// plus the checksum add up to 0 mod 256. For bytes 0x01 and 0x02 the sum is 3 and the
        /// result is 0xFD, and 3+0xFD=0x100. start_ must point inside the buffer, so an empty
        /// buffer always throws. count_ 0 is allowed and returns 0.
        /// </summary>
        public static byte CalculateChecksum(this PacketBuffer pb_, int start_, int count_)
        {
            if (start_ < 0 || start_ > (pb_.Length - 1))
                throw new ArgumentOutOfRangeException("start_ out of range of array dimensions");

            if (count_ < 0 || (start_ + count_) > pb_.Length)
                throw new ArgumentOutOfRangeException("count_ out of range of array dimensions");

            int sum = 0;

            for (int i = start_; i < (start_ + count_); i++)
                sum += pb_.RawUnsafeBuffer[i];

            return (byte)-(sum & 0xff);
        }
        /// <summary>
        /// DateTime.MinValue stands for no value and becomes an empty string, whatever format_ is.
        /// </summary>
        public static string Serialize(this DateTime dt_, string format_)
        {
            if (dt_ == DateTime.MinValue) return string.Empty;
            else
                return dt_.ToString(format_);
        }
        public static bool ContainsControlChar(this PacketBuffer pb_, eAstmControlChar cch_)
        {
            int i = -1;

            return pb_.ContainsControlChar(cch_, out i);
        }

        /// <summary>
        /// pos is the first position of the control char's byte value, or the negative result
        /// GetPatternPosition gives when it is absent.
        /// </summary>
        public static bool ContainsControlChar(this PacketBuffer pb_, eAstmControlChar cch_, out int pos)
        {
            pos = pb_.GetPatternPosition((byte)cch_);

            return pos >= 0;
        }
        /// <summary>
        /// Advances past space, LF, CR, tab and vertical tab. It stops without consuming at the
        /// first other byte, or at the end of the stream.
        /// </summary>
        public static void ConsumeWhitespace(this PacketBuffer pb_)
        {
            while (!pb_.AtEndOfStream)
            {
                char c = (char)pb_.PeekByte();

                switch (c)
                {
                    case ' ':
                    case '\n':
                    case '\r':
                    case '\t':
                    case '\v':
                        pb_.ReadByte();
                        break;

                    default:
                        return;
                }
            }
        }

        public static xAstmField NextAstmField(this PacketBuffer pb_, xAstmStorage storage_)
        {
            return pb_.NextAstmField(storage_, eAstmIgnoreDelimiter.None);
        }

        /// <summary>
        /// Reads one field made of repeats, each made of components. Take ^ as the component, ~ as
        /// the repeat and | as the field delimiter: "a^b~c|" gives repeats [a,b] and [c], and
        /// reading stops just after "|". A trailing delimiter such as "a^" at end of stream adds an
        /// empty last component. An already exhausted buffer returns a field with no repeats.
        /// </summary>
        public static xAstmField NextAstmField(this PacketBuffer pb_, xAstmStorage storage_, eAstmIgnoreDelimiter ignoreDelimiter_)
        {
            xAstmField field = new xAstmField(storage_);
            xAstmRepeat repeat = new xAstmRepeat(storage_);

            List<byte> lb = new List<byte>();

            while (!pb_.AtEndOfStream)
            {
                // The byte is only peeked, so a record delimiter can be left in the buffer for the
                // caller.
                byte side = pb_.PeekByte();

                if (side == storage_.EscapeDelimiter)
                {
                    // Try to read the value between two escape delimiters.  If anything inside resembles say a Component Delimiter,
                    // don't interpret.  Add it as raw data.

                    pb_.ReadByte();

                    // An escape delimiter as the last byte cannot open a sequence, so parsing
                    // fails rather than returning partial data.
                    if (pb_.AtEndOfStream)
                        throw new xAstmParsingException("Expected more data after the escape delimiter, end of stream encountered.");


                    // Decoded bytes go into lb, so escaped delimiters end up as component data
                    // rather than as structure.
                    pb_.ConsumeEscapeSequence(storage_, lb);
                }
                else if (side == storage_.ComponentDelimiter)
                {
                    pb_.ReadByte();
                    repeat.AddComponent(PacketEncoding.GetString(lb));
                    lb.Clear();
                }
                else if (side == storage_.RepeatDelimiter)
                {
                    pb_.ReadByte();
                    repeat.AddComponent(PacketEncoding.GetString(lb));
                    field.AddRepeat(repeat);
                    lb.Clear();

                    repeat = new xAstmRepeat(storage_);
                }
                else
                {
                    if (side == storage_.FieldDelimiter)
                    {
                        pb_.ReadByte();

                        repeat.AddComponent(PacketEncoding.GetString(lb));
                        field.AddRepeat(repeat);
                        lb.Clear();

                        return field;
                    }
                    else if (side == storage_.RecordDelimiter)
                    {
                        // Unlike the field delimiter, the record delimiter is not read, so the
                        // record-level caller still sees it.
                        repeat.AddComponent(PacketEncoding.GetString(lb));
                        field.AddRepeat(repeat);
                        lb.Clear();

                        return field;
                    }
                    else
                        lb.Add(pb_.ReadByte());
                }

                // Some instruments may send incomplete packets that end without a closing delimiter.
                if (pb_.AtEndOfStream)
                {
                    repeat.AddComponent(PacketEncoding.GetString(lb));
                    field.AddRepeat(repeat);
                    lb.Clear();

                    return field;
                }
            }

            return field;
        }

        /// <summary>
        /// Called just after the opening escape delimiter has been read, with the code letter next
        /// in the buffer. E, F, R and S are replaced by the char MapEscapeSequence gives. H and N
        /// are dropped with their closing delimiter. X and Z copy raw bytes up to the closing
        /// delimiter. Any other letter is left unread, so the field reader treats it as plain data.
        /// </summary>
        public static void ConsumeEscapeSequence(this PacketBuffer pb_, xAstmStorage storage_, List<byte> lb_)
        {
            char ch = (char)pb_.PeekByte();

            switch (ch)
            {
                case 'E':
                case 'F':
                case 'R':
                case 'S':
                    // Consume the initial escape char (E, F, R and S)
                    pb_.ReadByte();

                    char c = 'A';
                    if (!storage_.MapEscapeSequence(ch, out c))
                        throw new xAstmParsingException("Error mapping escape sequence");

                    // The mapped char is cut to its low 8 bits to fit the byte list.
                    lb_.Add((byte)c);

                    if (pb_.AtEndOfStream)
                        throw new xAstmParsingException("Expected more data after the escape char char '" + ch + "', end of stream encountered.");

                    char c1 = (char)pb_.PeekByte();

                    // Each mapped sequence must be closed by the escape delimiter right after its
                    // single letter.
                    if (c1 != storage_.EscapeDelimiter)
                        throw new xAstmParsingException("Invalid escape sequence: " + string.Join("", lb_.ToArray()) + c1);
                    else
                        pb_.ReadByte();
                    break;

                case 'H':
                case 'N':
                    pb_.ReadByte();

                    if (pb_.AtEndOfStream)
                        throw new xAstmParsingException("Expected more data after the escape char '" + ch + "', end of stream encountered.");

                    char c2 = (char)pb_.PeekByte();

                    if (c2 != storage_.EscapeDelimiter)
                        throw new xAstmParsingException("Invalid escape sequence: " + string.Join("", lb_.ToArray()) + c2);
                    else
                        pb_.ReadByte();
                    break;

                case 'X':
                case 'Z':
                    pb_.ReadByte();

                    // Consume all chars until the next escape character
                    while (true)
                    {
                        if (pb_.AtEndOfStream)
                            throw new xAstmParsingException("Expected more data after the escape char '" + ch + "', end of stream encountered.");

                        // The closing escape delimiter is read here, so the field reader resumes
                        // after it.
                        byte c3 = pb_.ReadByte();

                        if (c3 == storage_.EscapeDelimiter)
                        {
                            break;
                        }
                        else
                            lb_.Add(c3);
                    }

                    break;
            }
        }
        /// <summary>
        /// Read until the next field delimiter, record delimiter or eos.
        /// </summary>
        /// <param name="pb_"></param>
        /// <param name="storage_"></param>
        private static void ConsumeField(this PacketBuffer pb_, xHL7Storage storage_)
        {
            while (!pb_.AtEndOfStream)
            {
                byte curr = pb_.PeekByte();

                if (((char)curr) == storage_.FieldDelimiter || curr == storage_.RecordDelimiter)
                {
                    return;
                }
                pb_.ReadByte();
            }

            return;
        }

        public static xHL7Field NextHL7Field(this PacketBuffer pb_, xHL7Storage storage_)
        {
            return pb_.NextHL7Field(storage_, eHL7IgnoreDelimiter.None);
        }

        /// <summary>
        /// Works like the ASTM reader, with one addition, the ignore modes. In Field mode, the
        /// whole field and its field delimiter are skipped, and an empty field is returned. In
        /// Component or Repeat mode, meeting that delimiter skips the rest of the field, and the
        /// loop then closes on the field or record delimiter with the text gathered so far. With ^
        /// as the component delimiter and Component mode, "a^b|" yields only "a".
        /// </summary>
        public static xHL7Field NextHL7Field(this PacketBuffer pb_, xHL7Storage storage_, eHL7IgnoreDelimiter ignoreDelimiter_)
        {
            xHL7Field field = new xHL7Field(storage_);
            xHL7Repeat repeat = new xHL7Repeat(storage_);

            List<byte> lb = new List<byte>();

            if (ignoreDelimiter_ == eHL7IgnoreDelimiter.Field)
            {
                pb_.ConsumeField(storage_);
                // Only the field delimiter is read here. A record delimiter stays in the buffer,
                // as in the main loop.
                if (!pb_.AtEndOfStream && pb_.PeekByte() == storage_.FieldDelimiter)
                    pb_.ReadByte();

                return field;
            }

            while (!pb_.AtEndOfStream)
            {
                byte side = pb_.PeekByte();

                if (side == storage_.EscapeDelimiter)
                {
                    // Try to read the value between two escape delimiters.  If anything inside resembles say a Component Delimiter,
                    // don't interpret.  Add it as raw data.

                    pb_.ReadByte();

                    if (pb_.AtEndOfStream)
                        throw new xHL7ParsingException("Expected more data after the escape delimiter, end of stream encountered.");


                    pb_.ConsumeEscapeSequence(storage_, lb);
                }
                else if (side == storage_.ComponentDelimiter)
                {
                    if (ignoreDelimiter_ == eHL7IgnoreDelimiter.Component)
                    {
                        // lb keeps the bytes read before the delimiter, and continue lets the next
                        // pass close the field with them.
                        pb_.ConsumeField(storage_);
                        continue;
                    }

                    pb_.ReadByte();
                    repeat.AddComponent(PacketEncoding.GetString(lb));
                    lb.Clear();
                }
                else if (side == storage_.RepeatDelimiter)
                {
                    if (ignoreDelimiter_ == eHL7IgnoreDelimiter.Repeat)
                    {
                        pb_.ConsumeField(storage_);
                        continue;
                    }

                    pb_.ReadByte();
                    repeat.AddComponent(PacketEncoding.GetString(lb));
                    field.AddRepeat(repeat);
                    lb.Clear();

                    repeat = new xHL7Repeat(storage_);
                }
                else
                {
                    if (side == storage_.FieldDelimiter)
                    {
                        pb_.ReadByte();

                        repeat.AddComponent(PacketEncoding.GetString(lb));
                        field.AddRepeat(repeat);
                        lb.Clear();

                        return field;
                    }
                    else if (side == storage_.RecordDelimiter)
                    {
                        repeat.AddComponent(PacketEncoding.GetString(lb));
                        field.AddRepeat(repeat);
                        lb.Clear();

                        return field;
                    }
                    else
                        lb.Add(pb_.ReadByte());
                }

                // Some instruments may send incomplete packets that end without a closing delimiter.
                if (pb_.AtEndOfStream)
                {
                    repeat.AddComponent(PacketEncoding.GetString(lb));
                    field.AddRepeat(repeat);
                    lb.Clear();

                    return field;
                }
            }

            return field;
        }

        /// <summary>
        /// Same decoding as the ASTM version, except that T is also one of the mapped letters and
        /// errors are raised as xHL7ParsingException.
        /// </summary>
        public static void ConsumeEscapeSequence(this PacketBuffer pb_, xHL7Storage storage_, List<byte> lb_)
        {
            char ch = (char)pb_.PeekByte();

            switch (ch)
            {
                case 'E':
                case 'F':
                case 'R':
                case 'S':
                case 'T':
                    // Consume the initial escape char (E, F, R, S and T)
                    pb_.ReadByte();

                    char c = 'A';
                    if (!storage_.MapEscapeSequence(ch, out c))
                        throw new xHL7ParsingException("Error mapping escape sequence");

                    lb_.Add((byte)c);

                    if (pb_.AtEndOfStream)
                        throw new xHL7ParsingException("Expected more data after the escape char char '" + ch + "', end of stream encountered.");

                    char c1 = (char)pb_.PeekByte();

                    if (c1 != storage_.EscapeDelimiter)
                        throw new xHL7ParsingException("Invalid escape sequence: " + string.Join("", lb_.ToArray()) + c1);
                    else
                        pb_.ReadByte();
                    break;

                case 'H':
                case 'N':
                    pb_.ReadByte();

                    if (pb_.AtEndOfStream)
                        throw new xHL7ParsingException("Expected more data after the escape char '" + ch + "', end of stream encountered.");

                    char c2 = (char)pb_.PeekByte();

                    if (c2 != storage_.EscapeDelimiter)
                        throw new xHL7ParsingException("Invalid escape sequence: " + string.Join("", lb_.ToArray()) + c2);
                    else
                        pb_.ReadByte();
                    break;

                case 'X':
                case 'Z':
                    pb_.ReadByte();

                    // Consume all chars until the next escape character
                    while (true)
                    {
                        if (pb_.AtEndOfStream)
                            throw new xHL7ParsingException("Expected more data after the escape char '" + ch + "', end of stream encountered.");

                        byte c3 = pb_.ReadByte();

                        if (c3 == storage_.EscapeDelimiter)
                        {
                            break;
                        }
                        else
                            lb_.Add(c3);
                    }

                    break;
            }
        }

        /// <summary>
        /// Two record delimiter values are accepted here, whereas NextHL7Field ends a field only on
        /// RecordDelimiter.
        /// </summary>
        public static bool IsRecordDelimiter(char c, xHL7Storage storage_)
        {
            if (c == storage_.RecordDelimiter || c == storage_.RecordDelimiter1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Skips the rest of the current record, including its first record delimiter, and then any
        /// record delimiters that follow at once. If the storage sets RecordDelimiter and
        /// RecordDelimiter1 to CR and LF, a CRLF ending is swallowed whole. At end of stream it
        /// just returns.
        /// </summary>
        public static void ConsumeRecord(this PacketBuffer pb_, xHL7Storage storage_)
        {
            while (!pb_.AtEndOfStream)
            {
                char c = (char)pb_.PeekByte();

                if (!IsRecordDelimiter(c, storage_))
                {
                    pb_.ReadByte();
                }
                else
                {
                    pb_.ReadByte();
                    break;
                }
            }

            while (!pb_.AtEndOfStream)
            {
                char c1 = (char)pb_.PeekByte();

                if (IsRecordDelimiter(c1, storage_))
                {
                    pb_.ReadByte();
                }
                else
                    return;
            }
        }
    }

    /// <summary>
    /// A plain value holder for an age, split into years, months and days, plus totals in months
    /// and in days.
    /// </summary>
    public struct AgeInfo
    {
        public int Years { get; set; }
        public int Months { get; set; }
        public int Days { get; set; }
        public int TotalMonths { get; set; }
        public int TotalDays { get; set; }
    }
}
