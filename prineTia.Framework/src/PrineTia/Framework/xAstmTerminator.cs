/*
 * The L record (message terminator) of ASTM E1394: L|1|termination code.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework;

public class xAstmTerminator : xAstmRecordBase
{
    public string f03_TerminationCode = string.Empty;

    public xAstmTerminator(xAstmStorage storage_) : base(storage_)
    {
    }

    public PacketBuffer Serialize(PacketBuffer pb_)
    {
        // The sequence number is always written as 1, since the storage holds a single terminator.
        WriteFields(pb_, 'L',
            // Field 2
            "1",
            WriteText(f03_TerminationCode));

        return pb_;
    }

    public bool Deserialize(PacketBuffer pb_)
    {
        try
        {
            // ReadFields returns null, with an error in the storage, when the next record is not
            // L.
            List<xAstmField> fields = ReadFields(pb_, 'L');
            if (fields == null) return false;

            // Only field 3 is read; the sequence number in field 2 is not checked. A record with
            // no field 3 yields the contents of a blank field.
            f03_TerminationCode = Field(fields, 3).Contents;
            return true;
        }
        catch (Exception ex)
        {
            Storage.ErrorList.Add($"Exception: " + ex.Message);
            return false;
        }
    }

    public xAstmTerminator Clone(xAstmStorage storage_)
    {
        xAstmTerminator terminator = new xAstmTerminator(storage_);
        terminator.f03_TerminationCode = f03_TerminationCode;
        // CloneBase also copies the trimming flag and any child records onto the copy.
        CloneBase(terminator, storage_);

        return terminator;
    }
}
