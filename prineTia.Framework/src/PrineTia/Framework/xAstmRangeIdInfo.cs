/*
 * The starting range id of a Q record (Q.3): patient id^specimen id^further components (ExtraComps).
 * The field may repeat, one specimen per repeat: c01_Repeats holds the specimen id of every repeat.
 */
using System;
using System.Collections.Generic;

namespace prineTia.Framework;

/// <summary>
/// Holds one Q-record range id. Deserialize fills it from a parsed field, Serialize writes it back
/// with the storage's delimiters, and Clone copies it onto another storage.
/// </summary>
public class xAstmRangeIdInfo
{
    private xAstmStorage m_storage;

    public string c01_PatientId = string.Empty;
    public string c02_SpecimenId = string.Empty;
    public List<string> ExtraComps = new List<string>();
    public List<string> c01_Repeats = new List<string>();

    /// <summary>
    /// The range is ALL: the query asks for everything.
    /// </summary>
    public bool fAll => string.Equals(c01_PatientId.Trim(), "ALL", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(c02_SpecimenId.Trim(), "ALL", StringComparison.OrdinalIgnoreCase);

    public xAstmRangeIdInfo(xAstmStorage storage_)
    {
        m_storage = storage_;
    }

    /// <summary>
    /// The first repeat carries the patient id, the specimen id and ExtraComps. Each later repeat
    /// passes an empty patient component before its specimen id. Every part is escaped as a single
    /// component, so a delimiter inside a value is written as an escape sequence.
    /// </summary>
    public string Serialize()
    {
        List<string> extra = new List<string>();
        foreach (string comp in ExtraComps)
            extra.Add(m_storage.Escape(comp, fPayload_: false));
        List<string> repeats = new List<string>();
        repeats.Add(xUtil.JoinComponents(true, m_storage.ComponentDelimiter, extra.ToArray(),
            m_storage.Escape(c01_PatientId, fPayload_: false),
            m_storage.Escape(c02_SpecimenId, fPayload_: false)));
        // Starts at index 1 because Deserialize also stores the first repeat's specimen id at
        // index 0. That repeat has already been written above from c02_SpecimenId.
        for (int i = 1; i < c01_Repeats.Count; i++)
            repeats.Add(xUtil.JoinComponents(m_storage.ComponentDelimiter, string.Empty, m_storage.Escape(c01_Repeats[i], fPayload_: false)));
        return string.Join(m_storage.RepeatDelimiter.ToString(), repeats);
    }

    public xAstmRangeIdInfo Deserialize(xAstmField field_)
    {
        c01_PatientId = field_[0][0];
        c02_SpecimenId = field_[0][1];
        for (int i = 2; i < field_[0].Count; i++)
            ExtraComps.Add(field_[0][i]);
        // Takes component 1 of every repeat, the first one included. After a read, c01_Repeats[0]
        // therefore equals c02_SpecimenId.
        for (int i = 0; i < field_.RepeatCount; i++)
            c01_Repeats.Add(field_[i][1]);
        return this;
    }

    public xAstmRangeIdInfo Clone(xAstmStorage storage_)
    {
        xAstmRangeIdInfo range = new xAstmRangeIdInfo(storage_);
        range.c01_PatientId = c01_PatientId;
        range.c02_SpecimenId = c02_SpecimenId;
        range.ExtraComps.AddRange(ExtraComps);
        range.c01_Repeats.AddRange(c01_Repeats);
        return range;
    }
}
