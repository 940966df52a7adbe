/*
 * Reads and writes the ASTM comment record, C|sequence|source|code^text|type, using the delimiters
 * of the owning xAstmStorage and followed on output by any manufacturer records. Deserialize reads
 * the fields in order and reports problems by adding to Storage.ErrorList and returning false,
 * with exceptions turned into error entries the same way. Clone copies the fields into a new
 * comment bound to another storage.
 */
using System;

namespace prineTia.Framework;

public class xAstmComment : xAstmRecordBase
{
    public const Byte id = (Byte)'C';

    public int f02_SequenceNr = 1;
    public string f03_CommentSource = string.Empty;
    public string f04c1_CommentCode = string.Empty;
    public string f04c2_CommentText = string.Empty;
    public string f05_CommentType = string.Empty;

    public xAstmComment(xAstmStorage storage_) : base(storage_)
    {
    }

    public PacketBuffer Serialize(PacketBuffer pb_)
    {
        pb_.ConsumeWhitespace();
        pb_.Write((Byte)'C');
        pb_.Write(Storage.FieldDelimiter);
        pb_.WriteString(xUtil.JoinComponents(
            // Field 1
            TrimBlankFields,
            Storage.FieldDelimiter,
            f02_SequenceNr.ToString(),
            f03_CommentSource,
            xUtil.JoinComponents(
                TrimBlankFields,
                Storage.ComponentDelimiter,
                Storage.Escape(f04c1_CommentCode, fPayload_: false),
                Storage.Escape(f04c2_CommentText, fPayload_: false)),
            f05_CommentType
        ));
        pb_.Write(Storage.RecordDelimiter);
        SerializeMfrInfos(pb_);

        return pb_;
    }

    public bool Deserialize(PacketBuffer pb_, bool fReadChildren_)
    {
        try
        {
            pb_.ConsumeWhitespace();
            Byte b = pb_.PeekByte();
            // The id is checked with PeekByte, so nothing is consumed when this is not a C record.
            if (b != 'C')
            {
                Storage.ErrorList.Add($"Expected record id '{'C'}', read '{(char)b}'");
                return false;
            }

            // Scan past header
            pb_.ReadByte();

            // Make buffer point to the delimiter after component 1
            if (pb_.PeekByte() == Storage.FieldDelimiter) pb_.ReadByte();
            // A sequence number that is not an integer fails the record.
            xAstmField f = pb_.NextAstmField(Storage);
            if (!int.TryParse(f.Contents, out f02_SequenceNr))
            {
                Storage.ErrorList.Add("Unable to parse Comment record sequence number");
                return false;
            }

            f = pb_.NextAstmField(Storage);
            f03_CommentSource = f.Contents;

            f = pb_.NextAstmField(Storage);
            // Missing components come back as empty strings from the components indexer, so a
            // field with no text component still parses.
            f04c1_CommentCode = f.Components[0];
            f04c2_CommentText = f.Components[1];

            f = pb_.NextAstmField(Storage);
            f05_CommentType = f.Contents;

            // The link parser passes false, since manufacturer records arrive there as separate M
            // records.
            if (!fReadChildren_) return true;
            if (!DeserializeMfrInfo(pb_, fReadChildren_)) return false;

            return true;
        }
        catch (Exception ex)
        {
            Storage.ErrorList.Add($"Exception: " + ex.Message);
            return false;
        }
    }

    public xAstmComment Clone(xAstmStorage storage_)
    {
        xAstmComment comnt = new xAstmComment(storage_);
        comnt.f02_SequenceNr = f02_SequenceNr;
        comnt.f03_CommentSource = f03_CommentSource;
        comnt.f04c1_CommentCode = f04c1_CommentCode;
        comnt.f04c2_CommentText = f04c2_CommentText;
        comnt.f05_CommentType = f05_CommentType;
        CloneBase(comnt, storage_);

        return comnt;
    }
}
