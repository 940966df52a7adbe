/*
 * One ASTM E1394 message: the delimiters (read from and written to the H record), the record tree
 * under Header, the L record and the errors met while parsing. Serialize writes the records as
 * text, one per RecordDelimiter; Deserialize reads a whole H...L message, as the link delivers it
 * or as it is stored in a queue entry or a wire message blob.
 */
using System.Collections.Generic;
using System.Text;

namespace prineTia.Framework;

public class xAstmStorage
{
    public char FieldDelimiter = '|';
    public char RepeatDelimiter = '\\';
    public char ComponentDelimiter = '^';
    public char EscapeDelimiter = '&';
    public byte RecordDelimiter = 0x0D;

    public xAstmHeader Header;
    public xAstmTerminator Terminator;
    public List<string> ErrorList = new List<string>();

    public xAstmStorage()
    {
        Header = new xAstmHeader(this);
        Terminator = new xAstmTerminator(this);
    }

    public PacketBuffer Serialize(PacketBuffer pb_)
    {
        Header.Serialize(pb_);
        Terminator.Serialize(pb_);
        return pb_;
    }

    /// <summary>
    /// Reads the H record and, with fReadChildren_, every record under it and the L record.
    /// </summary>
    public bool Deserialize(PacketBuffer pb_, bool fReadChildren_ = true)
    {
        Header = new xAstmHeader(this);
        if (!Header.Deserialize(pb_, fReadChildren_)) return false;
        if (!fReadChildren_) return true;

        pb_.ConsumeWhitespace();
        if (pb_.AtEndOfStream) return true;
        return Terminator.Deserialize(pb_);
    }

    /// <summary>
    /// Maps the letter of an escape sequence (&amp;F&amp;, &amp;S&amp;, &amp;R&amp;, &amp;E&amp;) to the delimiter it stands for.
    /// </summary>
    public bool MapEscapeSequence(char ch_, out char delimiter_)
    {
        switch (ch_)
        {
            case 'F': delimiter_ = FieldDelimiter; return true;
            case 'S': delimiter_ = ComponentDelimiter; return true;
            case 'R': delimiter_ = RepeatDelimiter; return true;
            case 'E': delimiter_ = EscapeDelimiter; return true;
        }
        delimiter_ = ch_;
        return false;
    }

    /// <summary>
    /// Escapes the delimiters in a value. A payload (fPayload_) is the text of a whole field, which may
    /// carry its own repeats and components: only the field and escape delimiters are escaped in it.
    /// </summary>
    public string Escape(string text_, bool fPayload_)
    {
        if (string.IsNullOrEmpty(text_)) return string.Empty;

        StringBuilder sb = new StringBuilder();
        foreach (char ch in text_)
        {
            if (ch == EscapeDelimiter) sb.Append(EscapeDelimiter).Append('E').Append(EscapeDelimiter);
            else if (ch == FieldDelimiter) sb.Append(EscapeDelimiter).Append('F').Append(EscapeDelimiter);
            else if (!fPayload_ && ch == RepeatDelimiter) sb.Append(EscapeDelimiter).Append('R').Append(EscapeDelimiter);
            else if (!fPayload_ && ch == ComponentDelimiter) sb.Append(EscapeDelimiter).Append('S').Append(EscapeDelimiter);
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    public xAstmStorage Clone()
    {
        xAstmStorage storage = new xAstmStorage();
        storage.FieldDelimiter = FieldDelimiter;
        storage.RepeatDelimiter = RepeatDelimiter;
        storage.ComponentDelimiter = ComponentDelimiter;
        storage.EscapeDelimiter = EscapeDelimiter;
        storage.RecordDelimiter = RecordDelimiter;
        storage.Header = Header.Clone(storage);
        storage.Terminator = Terminator.Clone(storage);
        return storage;
    }
}
