/*
 * The O record (test order) of ASTM E1394 and the results (R) under it.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework;

public class xAstmOrder : xAstmRecordBase
{
    /// <summary>
    /// The sequence number starts at 1 and is replaced by the one read from the record.
    /// </summary>
    public int f02_SequenceNr = 1;
    public List<string> f03_SpecimenIds = new List<string>();
    public List<string> f04_InstumentSpecimenIds = new List<string>();
    public xAstmSerializableList<xAstmTestInfo> f05_TestIds = new xAstmSerializableList<xAstmTestInfo>();
    public List<string> f06_Priorities = new List<string>();
    public DateTime f07_RequestedOrderedTimestamp;
    public DateTime f08_SpecimenCollectionTimestamp;
    public string f12_ActionCode = string.Empty;
    public xAstmSpecimenInfo f16_SpecimenDescriptor;
    public List<xAstmPhysicianInfo> f17_OrderingPhysician = new List<xAstmPhysicianInfo>();
    public DateTime f23_ResultsReportTimestamp;
    public string f26_RecordType = string.Empty;
    public string f31_SpecimenInstitution = string.Empty;

    public List<xAstmResult> Results = new List<xAstmResult>();

    public xAstmOrder(xAstmStorage storage_) : base(storage_)
    {
        f16_SpecimenDescriptor = new xAstmSpecimenInfo(storage_);
    }

    /// <summary>
    /// Both sides are trimmed, so " S123 " matches "S123"; only field 3 is searched, not the
    /// instrument specimen ids of field 4.
    /// </summary>
    public bool ContainsSpecimen(string specimenId_)
    {
        return f03_SpecimenIds.Exists(sid => sid.Trim() == specimenId_.Trim());
    }

    public PacketBuffer Serialize(PacketBuffer pb_)
    {
        // Thirty slots cover fields 2 to 31, so every O record is written up to field 31, with
        // unused fields left empty; e.g. field 16 goes to index 14.
        string[] fields = new string[30];
        for (int i = 0; i < fields.Length; i++)
            fields[i] = string.Empty;
        // fields[n - 2] is field n.
        fields[0] = f02_SequenceNr.ToString();
        fields[1] = WriteComponents(f03_SpecimenIds);
        fields[2] = WriteComponents(f04_InstumentSpecimenIds);
        // Each test id is one repeat, joined with the repeat delimiter.
        fields[3] = f05_TestIds.Serialize(Storage.RepeatDelimiter, eAstmSerializeInstructions.Default);
        fields[4] = WriteComponents(f06_Priorities);
        fields[5] = WriteDateTime(f07_RequestedOrderedTimestamp);
        fields[6] = WriteDateTime(f08_SpecimenCollectionTimestamp);
        fields[10] = WriteText(f12_ActionCode);
        fields[14] = f16_SpecimenDescriptor.Serialize(eAstmSerializeInstructions.Default);
        // Each ordering physician is written as one repeat.
        fields[15] = WriteRepeats(f17_OrderingPhysician);
        fields[21] = WriteDateTime(f23_ResultsReportTimestamp);
        fields[24] = WriteText(f26_RecordType);
        fields[29] = WriteText(f31_SpecimenInstitution);
        // The record is written before its comments and M records, which come before the results.
        WriteFields(pb_, 'O', fields);
        SerializeMfrInfosAndComments(pb_);
        foreach (xAstmResult result in Results)
            result.Serialize(pb_);

        return pb_;
    }

    public bool Deserialize(PacketBuffer pb_, bool fReadChildren_)
    {
        try
        {
            List<xAstmField> fields = ReadFields(pb_, 'O');
            if (fields == null) return false;
            // A sequence number that cannot be read fails the whole record.
            if (!ReadSequenceNr(fields, out f02_SequenceNr)) return false;

            f03_SpecimenIds = ReadComponents(Field(fields, 3));
            f04_InstumentSpecimenIds = ReadComponents(Field(fields, 4));
            // The test list is replaced rather than appended to, so reading into a used order does
            // not keep older tests.
            f05_TestIds = new xAstmSerializableList<xAstmTestInfo>();
            f05_TestIds.AddRange(ReadRepeats(Field(fields, 5), rep => new xAstmTestInfo(Storage).Deserialize(rep)));
            f06_Priorities = ReadComponents(Field(fields, 6));
            f07_RequestedOrderedTimestamp = ReadDateTime(Field(fields, 7));
            f08_SpecimenCollectionTimestamp = ReadDateTime(Field(fields, 8));
            f12_ActionCode = Field(fields, 12).Contents;
            // Only the first repeat of field 16 is read.
            f16_SpecimenDescriptor = new xAstmSpecimenInfo(Storage).Deserialize(Field(fields, 16)[0]);
            f17_OrderingPhysician = ReadRepeats(Field(fields, 17), rep => new xAstmPhysicianInfo(Storage).Deserialize(rep));
            f23_ResultsReportTimestamp = ReadDateTime(Field(fields, 23));
            f26_RecordType = Field(fields, 26).Contents;
            f31_SpecimenInstitution = Field(fields, 31).Contents;

            if (!fReadChildren_) return true;
            while (true)
            {
                // C, M and R records are children of an order; any other record id ends the order
                // with success.
                switch (NextRecordId(pb_))
                {
                    case 'C':
                    case 'M':
                        if (!DeserializeCommentOrMfrInfo(pb_)) return false;
                        break;

                    case 'R':
                        xAstmResult result = new xAstmResult(Storage);
                        // Each result reads its own children with the same flag.
                        if (!result.Deserialize(pb_, fReadChildren_)) return false;
                        Results.Add(result);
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

    /// <summary>
    /// A copy for storage_; its results are copied too when fCloneChildren_ is set.
    /// </summary>
    public xAstmOrder Clone(xAstmStorage storage_, bool fCloneChildren_ = true)
    {
        // Strings and timestamps are copied as values, while list fields get new lists and the
        // test ids, specimen descriptor and physicians are cloned for storage_.
        xAstmOrder order = new xAstmOrder(storage_);
        order.f02_SequenceNr = f02_SequenceNr;
        order.f03_SpecimenIds.AddRange(f03_SpecimenIds);
        order.f04_InstumentSpecimenIds.AddRange(f04_InstumentSpecimenIds);
        foreach (xAstmTestInfo test in f05_TestIds)
            order.f05_TestIds.Add(test.Clone(storage_));
        order.f06_Priorities.AddRange(f06_Priorities);
        order.f07_RequestedOrderedTimestamp = f07_RequestedOrderedTimestamp;
        order.f08_SpecimenCollectionTimestamp = f08_SpecimenCollectionTimestamp;
        order.f12_ActionCode = f12_ActionCode;
        order.f16_SpecimenDescriptor = f16_SpecimenDescriptor.Clone(storage_);
        foreach (xAstmPhysicianInfo physician in f17_OrderingPhysician)
            order.f17_OrderingPhysician.Add(physician.Clone(storage_));
        order.f23_ResultsReportTimestamp = f23_ResultsReportTimestamp;
        order.f26_RecordType = f26_RecordType;
        order.f31_SpecimenInstitution = f31_SpecimenInstitution;
        // With fCloneChildren_ false the copy has the order's own fields but no results.
        if (fCloneChildren_)
            foreach (xAstmResult result in Results)
                order.Results.Add(result.Clone(storage_));
        CloneBase(order, storage_);

        return order;
    }
}
