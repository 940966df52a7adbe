/*
 * The M record (manufacturer information) of ASTM E1394. Its layout belongs to the instrument, so
 * Contents keeps the raw text after "M|", up to the record delimiter.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework;

public class xAstmMfrInfo : xAstmRecordBase
{
    public string Contents = string.Empty;

    public xAstmMfrInfo(xAstmStorage storage_) : base(storage_)
    {
    }

    public PacketBuffer Serialize(PacketBuffer pb_)
    {
        pb_.Write((Byte)'M');
        pb_.Write(Storage.FieldDelimiter);
        pb_.WriteString(Contents);
        pb_.Write(Storage.RecordDelimiter);

        return pb_;
    }

    public bool Deserialize(PacketBuffer pb_, bool fReadChildren_)
    {
        if (!ReadRecordId(pb_, 'M')) return false;

        List<byte> lb = new List<byte>();
        while (!pb_.AtEndOfStream && pb_.PeekByte() != Storage.RecordDelimiter)
            lb.Add(pb_.ReadByte());
        Contents = PacketEncoding.GetString(lb);
        return true;
    }

    public xAstmMfrInfo Clone(xAstmStorage storage_)
    {
        return new xAstmMfrInfo(storage_) { Contents = Contents };
    }
}
