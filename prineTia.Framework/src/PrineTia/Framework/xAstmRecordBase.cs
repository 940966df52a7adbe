/*
 * What every ASTM E1394 record shares: its storage (delimiters, error list), whether trailing blank
 * fields are left out when written, the C and M records that follow it, and the helpers the record
 * classes read and write their fields with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace prineTia.Framework;

public abstract class xAstmRecordBase
{
    public xAstmStorage Storage;
    public bool TrimBlankFields = true;
    public List<xAstmComment> Comments = new List<xAstmComment>();
    public List<xAstmMfrInfo> MfrInfos = new List<xAstmMfrInfo>();

    protected const string c_DateTimeFormat = "yyyyMMddHHmmss";
    private static readonly string[] s_DateTimeFormats = { "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd" };

    protected xAstmRecordBase(xAstmStorage storage_)
    {
        Storage = storage_;
    }

    #region Children
    protected void SerializeMfrInfos(PacketBuffer pb_)
    {
        foreach (xAstmMfrInfo mfrInfo in MfrInfos)
            mfrInfo.Serialize(pb_);
    }

    /// <summary>
    /// Writes the M records, then the C records, that belong to this record.
    /// </summary>
    protected void SerializeMfrInfosAndComments(PacketBuffer pb_)
    {
        SerializeMfrInfos(pb_);
        foreach (xAstmComment comment in Comments)
            comment.Serialize(pb_);
    }

    /// <summary>
    /// Reads the M records that follow into MfrInfos.
    /// </summary>
    protected bool DeserializeMfrInfo(PacketBuffer pb_, bool fReadChildren_)
    {
        while (NextRecordId(pb_) == 'M')
        {
            xAstmMfrInfo mfrInfo = new xAstmMfrInfo(Storage);
            if (!mfrInfo.Deserialize(pb_, fReadChildren_)) return false;
            MfrInfos.Add(mfrInfo);
        }
        return true;
    }

    /// <summary>
    /// Reads the C or M record that follows into Comments or MfrInfos.
    /// </summary>
    protected bool DeserializeCommentOrMfrInfo(PacketBuffer pb_)
    {
        if (NextRecordId(pb_) == 'M') return DeserializeMfrInfo(pb_, fReadChildren_: false);

        xAstmComment comment = new xAstmComment(Storage);
        if (!comment.Deserialize(pb_, fReadChildren_: false)) return false;
        Comments.Add(comment);
        return true;
    }

    /// <summary>
    /// Skips the record delimiter and white space, and returns the id of the next record (0 at the end).
    /// </summary>
    protected static char NextRecordId(PacketBuffer pb_)
    {
        pb_.ConsumeWhitespace();
        return pb_.AtEndOfStream ? '\0' : (char)pb_.PeekByte();
    }

    protected void CloneBase(xAstmRecordBase target_, xAstmStorage storage_)
    {
        target_.TrimBlankFields = TrimBlankFields;
        foreach (xAstmComment comment in Comments)
            target_.Comments.Add(comment.Clone(storage_));
        foreach (xAstmMfrInfo mfrInfo in MfrInfos)
            target_.MfrInfos.Add(mfrInfo.Clone(storage_));
    }
    #endregion

    #region Fields
    /// <summary>
    /// Reads the record id and the fields of the record up to the record delimiter (left in place).
    /// Element n of the list is E1394 field n (fields 0 and 1, and 2 of H, are left empty). Null, with
    /// an error in the storage, when the next record is not id_.
    /// </summary>
    protected List<xAstmField> ReadFields(PacketBuffer pb_, char id_)
    {
        if (!ReadRecordId(pb_, id_)) return null;

        List<xAstmField> fields = new List<xAstmField>();
        int firstNr = id_ == 'H' ? 3 : 2;
        while (fields.Count < firstNr)
            fields.Add(new xAstmField(Storage));
        while (!pb_.AtEndOfStream && pb_.PeekByte() != Storage.RecordDelimiter)
            fields.Add(pb_.NextAstmField(Storage));
        return fields;
    }

    /// <summary>
    /// Reads the record id (for H, the delimiters after it) and the field delimiter. False, with an
    /// error in the storage, when the next record is not id_.
    /// </summary>
    protected bool ReadRecordId(PacketBuffer pb_, char id_)
    {
        if (NextRecordId(pb_) != id_)
        {
            Storage.ErrorList.Add($"Expected record id '{id_}', read '{(pb_.AtEndOfStream ? ' ' : (char)pb_.PeekByte())}'");
            return false;
        }
        pb_.ReadByte();
        if (id_ == 'H')
        {
            // H|\^& defines the delimiters used by the rest of the message.
            Storage.FieldDelimiter = (char)pb_.ReadByte();
            Storage.RepeatDelimiter = (char)pb_.ReadByte();
            Storage.ComponentDelimiter = (char)pb_.ReadByte();
            Storage.EscapeDelimiter = (char)pb_.ReadByte();
        }
        if (!pb_.AtEndOfStream && pb_.PeekByte() == Storage.FieldDelimiter) pb_.ReadByte();
        return true;
    }

    protected xAstmField Field(List<xAstmField> fields_, int nr_)
    {
        return nr_ < fields_.Count ? fields_[nr_] : new xAstmField(Storage);
    }

    protected bool ReadSequenceNr(List<xAstmField> fields_, out int sequenceNr_)
    {
        if (int.TryParse(Field(fields_, 2).Contents, out sequenceNr_)) return true;
        Storage.ErrorList.Add($"Unable to parse {GetType().Name} record sequence number");
        return false;
    }

    /// <summary>
    /// The components of the first repeat of a field; a blank field gives one blank component.
    /// </summary>
    protected static List<string> ReadComponents(xAstmField field_)
    {
        List<string> comps = new List<string>();
        for (int i = 0; i < Math.Max(1, field_.Components.Count); i++)
            comps.Add(field_.Components[i]);
        return comps;
    }

    /// <summary>
    /// One item per repeat of a field; a blank field gives one blank item.
    /// </summary>
    protected static List<T> ReadRepeats<T>(xAstmField field_, Func<xAstmRepeat, T> read_)
    {
        List<T> items = new List<T>();
        for (int i = 0; i < Math.Max(1, field_.RepeatCount); i++)
            items.Add(read_(field_[i]));
        return items;
    }

    protected static DateTime ReadDateTime(xAstmField field_)
    {
        DateTime dt;
        DateTime.TryParseExact(field_.Contents.Trim(), s_DateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
        return dt;
    }

    /// <summary>
    /// Writes the record: its id, then fields_ from field 2 on (for H, the delimiters, then field 3 on).
    /// </summary>
    protected void WriteFields(PacketBuffer pb_, char id_, params string[] fields_)
    {
        pb_.Write((byte)id_);
        pb_.Write(Storage.FieldDelimiter);
        pb_.WriteString(xUtil.JoinComponents(TrimBlankFields, Storage.FieldDelimiter, fields_));
        pb_.Write(Storage.RecordDelimiter);
    }

    protected string WriteText(string text_)
    {
        return Storage.Escape(text_, fPayload_: true);
    }

    protected string WriteComponents(List<string> comps_)
    {
        List<string> escaped = new List<string>();
        foreach (string comp in comps_)
            escaped.Add(Storage.Escape(comp, fPayload_: true));
        return xUtil.JoinComponents(Storage.ComponentDelimiter, escaped.ToArray());
    }

    protected string WriteRepeats<T>(List<T> items_) where T : xIAstmSerializable
    {
        xAstmSerializableList<T> list = new xAstmSerializableList<T>();
        list.AddRange(items_);
        return list.Serialize(Storage.RepeatDelimiter, eAstmSerializeInstructions.Default);
    }

    protected static string WriteDateTime(DateTime dt_, string format_ = c_DateTimeFormat)
    {
        return dt_.Serialize(format_);
    }
    #endregion
}
