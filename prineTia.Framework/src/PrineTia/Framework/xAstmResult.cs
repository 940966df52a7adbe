/*
 * The R record (result) of ASTM E1394. R.11 holds the performing and the verifying technologist.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework;

/// <summary>
/// Each member's prefix is its E1394 field number, and Serialize and Deserialize must keep those
/// numbers in step.
/// </summary>
public class xAstmResult : xAstmRecordBase
{
    public int f02_SequenceNr = 1;
    public xAstmSerializableList<xAstmTestInfo> f03_TestIds = new xAstmSerializableList<xAstmTestInfo>();
    public List<string> f04_ResulValues = new List<string>();
    public string f05_Units = string.Empty;
    public List<xAstmRefRange> f06_ReferenceRanges = new List<xAstmRefRange>();
    public List<string> f07_ResultAbnormal = new List<string>();
    public string f09_ResultStatus = string.Empty;
    public string f11_PerformingTech = string.Empty;
    public string f11_VerifyingTech = string.Empty;
    public DateTime f12_StartedTimestamp;
    public DateTime f13_CompletedTimestamp;
    public string f14_InstrumentId = string.Empty;

    public xAstmResult(xAstmStorage storage_) : base(storage_)
    {
    }

    public PacketBuffer Serialize(PacketBuffer pb_)
    {
        // The arguments fill fields 2 through 14 in order. The empty strings hold the places of
        // fields 8 and 10, which this class does not keep; removing one would shift every later
        // field.
        WriteFields(pb_, 'R',
            // Field 2
            f02_SequenceNr.ToString(),
            f03_TestIds.Serialize(Storage.RepeatDelimiter, eAstmSerializeInstructions.Default),
            WriteComponents(f04_ResulValues),
            WriteText(f05_Units),
            WriteRepeats(f06_ReferenceRanges),
            WriteComponents(f07_ResultAbnormal),
            string.Empty,
            WriteText(f09_ResultStatus),
            string.Empty,
            WriteComponents(new List<string> { f11_PerformingTech, f11_VerifyingTech }),
            WriteDateTime(f12_StartedTimestamp),
            WriteDateTime(f13_CompletedTimestamp),
            WriteText(f14_InstrumentId));
        // The M records are written before the C records, whatever order they were read in.
        SerializeMfrInfosAndComments(pb_);

        return pb_;
    }

    public bool Deserialize(PacketBuffer pb_, bool fReadChildren_)
    {
        try
        {
            // ReadFields pads the front of the list so that index n is field n. Field gives a
            // blank field for any number past the end, so a short record still reads.
            List<xAstmField> fields = ReadFields(pb_, 'R');
            if (fields == null) return false;
            // A sequence number that is not numeric ends the read with an error in the storage,
            // and the members below are left unchanged.
            if (!ReadSequenceNr(fields, out f02_SequenceNr)) return false;

            f03_TestIds = new xAstmSerializableList<xAstmTestInfo>();
            // A blank field 3 still yields one test id with blank components, because ReadRepeats
            // returns at least one item.
            f03_TestIds.AddRange(ReadRepeats(Field(fields, 3), rep => new xAstmTestInfo(Storage).Deserialize(rep)));
            f04_ResulValues = ReadComponents(Field(fields, 4));
            f05_Units = Field(fields, 5).Contents;
            f06_ReferenceRanges = ReadRepeats(Field(fields, 6), rep => new xAstmRefRange(Storage).Deserialize(rep));
            f07_ResultAbnormal = ReadComponents(Field(fields, 7));
            f09_ResultStatus = Field(fields, 9).Contents;
            // Field 11 carries the performing and the verifying technologist as components 0 and
            // 1, the same pair that Serialize writes.
            f11_PerformingTech = Field(fields, 11).Components[0];
            f11_VerifyingTech = Field(fields, 11).Components[1];
            // A date in none of the accepted formats leaves the default DateTime, because
            // ReadDateTime ignores the parse result.
            f12_StartedTimestamp = ReadDateTime(Field(fields, 12));
            f13_CompletedTimestamp = ReadDateTime(Field(fields, 13));
            f14_InstrumentId = Field(fields, 14).Contents;

            // Without fReadChildren_, the C and M records that follow are left in the buffer.
            if (!fReadChildren_) return true;
            while (true)
            {
                // Stops at the first id that is neither C nor M, including the 0 that NextRecordId
                // returns at the end of the buffer. That record is left unread.
                switch (NextRecordId(pb_))
                {
                    case 'C':
                    case 'M':
                        if (!DeserializeCommentOrMfrInfo(pb_)) return false;
                        break;

                    default:
                        return true;
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception becomes an entry in the storage's error list and a false result.
            // Members already assigned keep their new values.
            Storage.ErrorList.Add($"Exception: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Builds a copy tied to storage_. Test ids and reference ranges are cloned onto that storage,
    /// and the string lists are copied element by element. CloneBase copies the trimming flag and
    /// the child C and M records.
    /// </summary>
    public xAstmResult Clone(xAstmStorage storage_)
    {
        xAstmResult result = new xAstmResult(storage_);
        result.f02_SequenceNr = f02_SequenceNr;
        foreach (xAstmTestInfo test in f03_TestIds)
            result.f03_TestIds.Add(test.Clone(storage_));
        result.f04_ResulValues.AddRange(f04_ResulValues);
        result.f05_Units = f05_Units;
        foreach (xAstmRefRange range in f06_ReferenceRanges)
            result.f06_ReferenceRanges.Add(range.Clone(storage_));
        result.f07_ResultAbnormal.AddRange(f07_ResultAbnormal);
        result.f09_ResultStatus = f09_ResultStatus;
        result.f11_PerformingTech = f11_PerformingTech;
        result.f11_VerifyingTech = f11_VerifyingTech;
        result.f12_StartedTimestamp = f12_StartedTimestamp;
        result.f13_CompletedTimestamp = f13_CompletedTimestamp;
        result.f14_InstrumentId = f14_InstrumentId;
        CloneBase(result, storage_);

        return result;
    }
}
