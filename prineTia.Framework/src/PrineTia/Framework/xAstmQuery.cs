/*
 * The Q record (request information) of ASTM E1394: an instrument asking for the orders of a range
 * of specimens, or the host asking for results.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework;

/// <summary>
/// Unlike the other records here, a query has no child records of its own, only comments and M
/// records.
/// </summary>
public class xAstmQuery : xAstmRecordBase
{
    /// <summary>
    /// The sequence number starts at 1 and is replaced by the one read from the record.
    /// </summary>
    public int f02_SequenceNr = 1;
    public xAstmRangeIdInfo f03_StartingRangeId;
    public xAstmSerializableList<xAstmTestInfo> f05_TestIds = new xAstmSerializableList<xAstmTestInfo>();
    public DateTime f07_BeginningRequestTimeStamp;
    public DateTime f08_EndingRequestTimeStamp;
    public string f13_StatusCode = string.Empty;

    public xAstmQuery(xAstmStorage storage_) : base(storage_)
    {
        f03_StartingRangeId = new xAstmRangeIdInfo(storage_);
    }

    public PacketBuffer Serialize(PacketBuffer pb_)
    {
        // The arguments start at field 2, so field 4 and fields 6 and 9 to 12 stay empty and the
        // status code, the twelfth argument, lands in field 13.
        WriteFields(pb_, 'Q',
            // Field 2
            f02_SequenceNr.ToString(),
            f03_StartingRangeId.Serialize(),
            string.Empty,
            f05_TestIds.Serialize(Storage.RepeatDelimiter, eAstmSerializeInstructions.Default),
            string.Empty,
            WriteDateTime(f07_BeginningRequestTimeStamp),
            WriteDateTime(f08_EndingRequestTimeStamp),
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            WriteText(f13_StatusCode));
        // Comments and M records of the query follow the Q record.
        SerializeMfrInfosAndComments(pb_);

        return pb_;
    }

    public bool Deserialize(PacketBuffer pb_, bool fReadChildren_)
    {
        try
        {
            List<xAstmField> fields = ReadFields(pb_, 'Q');
            if (fields == null) return false;
            if (!ReadSequenceNr(fields, out f02_SequenceNr)) return false;

            // The whole of field 3 goes to the range id, not only its first repeat as for other
            // composite fields.
            f03_StartingRangeId = new xAstmRangeIdInfo(Storage).Deserialize(Field(fields, 3));
            f05_TestIds = new xAstmSerializableList<xAstmTestInfo>();
            // The test list is replaced rather than appended to, one test per repeat of field 5.
            f05_TestIds.AddRange(ReadRepeats(Field(fields, 5), rep => new xAstmTestInfo(Storage).Deserialize(rep)));
            f07_BeginningRequestTimeStamp = ReadDateTime(Field(fields, 7));
            f08_EndingRequestTimeStamp = ReadDateTime(Field(fields, 8));
            f13_StatusCode = Field(fields, 13).Contents;

            if (!fReadChildren_) return true;
            while (true)
            {
                // Only C and M records are read as children; any other record id ends the query
                // with success.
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
            // Exceptions are recorded in the storage's error list and turned into false.
            Storage.ErrorList.Add($"Exception: " + ex.Message);
            return false;
        }
    }

    public xAstmQuery Clone(xAstmStorage storage_)
    {
        // A copy bound to storage_: the range id and each test id are cloned, the other fields
        // copied, and CloneBase is called on the new query.
        xAstmQuery query = new xAstmQuery(storage_);
        query.f02_SequenceNr = f02_SequenceNr;
        query.f03_StartingRangeId = f03_StartingRangeId.Clone(storage_);
        foreach (xAstmTestInfo test in f05_TestIds)
            query.f05_TestIds.Add(test.Clone(storage_));
        query.f07_BeginningRequestTimeStamp = f07_BeginningRequestTimeStamp;
        query.f08_EndingRequestTimeStamp = f08_EndingRequestTimeStamp;
        query.f13_StatusCode = f13_StatusCode;
        CloneBase(query, storage_);

        return query;
    }
}
