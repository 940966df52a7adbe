/*
 * The H record (message header) of ASTM E1394, and the records under it: the patients (P) or the
 * queries (Q). H.2 carries the delimiters of the message, which reading the record sets on the storage.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework;

/// <summary>
/// Holds the header's own fields plus its child queries and patients; Serialize writes the H record
/// followed by those children, and Deserialize reads them back from the same buffer in one pass.
/// </summary>
public class xAstmHeader : xAstmRecordBase
{
    /// <summary>
    /// Field 5, one entry per component, joined with the storage's component delimiter when
    /// written.
    /// </summary>
    public List<string> f05_SenderId = new List<string>();
    public xAstmReceiverIdInfo f10_ReceiverID;
    public string f12_ProcessingID = string.Empty;
    public string f13_Version = string.Empty;
    public DateTime f14_Timestamp;

    public List<xAstmPatient> Patients = new List<xAstmPatient>();
    public List<xAstmQuery> Queries = new List<xAstmQuery>();

    public xAstmHeader(xAstmStorage storage_) : base(storage_)
    {
        // An empty receiver is created here so Serialize works on a header that was never read.
        f10_ReceiverID = new xAstmReceiverIdInfo(storage_);
    }

    public PacketBuffer Serialize(PacketBuffer pb_)
    {
        // The arguments start at field 2, so each empty string keeps the later fields in place,
        // e.g. the receiver is the ninth argument and lands in field 10. Field 2 is built from the
        // storage's repeat, component and escape delimiters in that order.
        WriteFields(pb_, 'H',
            // Field 2
            new string(new[] { Storage.RepeatDelimiter, Storage.ComponentDelimiter, Storage.EscapeDelimiter }),
            string.Empty,
            string.Empty,
            WriteComponents(f05_SenderId),
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            f10_ReceiverID.Serialize(eAstmSerializeInstructions.Default),
            string.Empty,
            WriteText(f12_ProcessingID),
            WriteText(f13_Version),
            WriteDateTime(f14_Timestamp));
        // Comments and M records of the header go right after H, then all queries, then all
        // patients.
        SerializeMfrInfosAndComments(pb_);
        foreach (xAstmQuery query in Queries)
            query.Serialize(pb_);
        foreach (xAstmPatient patient in Patients)
            patient.Serialize(pb_);

        return pb_;
    }

    public bool Deserialize(PacketBuffer pb_, bool fReadChildren_)
    {
        try
        {
            List<xAstmField> fields = ReadFields(pb_, 'H');
            // A null field list means no H record could be read here.
            if (fields == null) return false;

            f05_SenderId = ReadComponents(Field(fields, 5));
            // Only the first repeat of field 10 is read.
            f10_ReceiverID = new xAstmReceiverIdInfo(Storage).Deserialize(Field(fields, 10)[0]);
            f12_ProcessingID = Field(fields, 12).Contents;
            f13_Version = Field(fields, 13).Contents;
            f14_Timestamp = ReadDateTime(Field(fields, 14));

            // Without children only the H record is read.
            if (!fReadChildren_) return true;
            while (true)
            {
                // C, M, P and Q records are read as children of this header; any other record id
                // stops the loop with success.
                switch (NextRecordId(pb_))
                {
                    case 'C':
                    case 'M':
                        if (!DeserializeCommentOrMfrInfo(pb_)) return false;
                        break;

                    case 'P':
                        xAstmPatient patient = new xAstmPatient(Storage);
                        // Each patient reads its own orders and results with the same flag.
                        if (!patient.Deserialize(pb_, fReadChildren_)) return false;
                        Patients.Add(patient);
                        break;

                    case 'Q':
                        xAstmQuery query = new xAstmQuery(Storage);
                        if (!query.Deserialize(pb_, fReadChildren_)) return false;
                        Queries.Add(query);
                        break;

                    default:
                        return true;
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions from parsing are recorded in the storage's error list and reported to the
            // caller only as false.
            Storage.ErrorList.Add($"Exception: " + ex.Message);
            return false;
        }
    }

    public xAstmHeader Clone(xAstmStorage storage_)
    {
        // A deep copy bound to storage_: lists are copied into new lists, the receiver, the
        // patients (with their children) and the queries are cloned, and CloneBase is called on
        // the new header.
        xAstmHeader header = new xAstmHeader(storage_);
        header.f05_SenderId.AddRange(f05_SenderId);
        header.f10_ReceiverID = f10_ReceiverID.Clone(storage_);
        header.f12_ProcessingID = f12_ProcessingID;
        header.f13_Version = f13_Version;
        header.f14_Timestamp = f14_Timestamp;
        foreach (xAstmPatient patient in Patients)
            header.Patients.Add(patient.Clone(storage_, true));
        foreach (xAstmQuery query in Queries)
            header.Queries.Add(query.Clone(storage_));
        CloneBase(header, storage_);

        return header;
    }
}
