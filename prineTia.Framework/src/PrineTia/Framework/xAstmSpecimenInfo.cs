/*
 * A specimen descriptor (O.16): specimen type^specimen source.
 */
namespace prineTia.Framework;

public class xAstmSpecimenInfo : xIAstmSerializable
{
    private xAstmStorage m_storage;

    public string c01_SpecimenType = string.Empty;
    public string c02_SpecimenSource = string.Empty;

    public xAstmSpecimenInfo(xAstmStorage storage_)
    {
        m_storage = storage_;
    }

    /// <summary>
    /// Each part is escaped as a single component. With the default delimiters, a type "A^B" is
    /// written "A&amp;S&amp;B" and cannot split into an extra component.
    /// </summary>
    public string Serialize(eAstmSerializeInstructions instructions_)
    {
        return xUtil.JoinComponents(m_storage.ComponentDelimiter,
            m_storage.Escape(c01_SpecimenType, fPayload_: false),
            m_storage.Escape(c02_SpecimenSource, fPayload_: false));
    }

    /// <summary>
    /// Reads components 0 and 1 of one repeat; any further components are dropped.
    /// </summary>
    public xAstmSpecimenInfo Deserialize(xAstmRepeat repeat_)
    {
        c01_SpecimenType = repeat_[0];
        c02_SpecimenSource = repeat_[1];
        return this;
    }

    public xAstmSpecimenInfo Clone(xAstmStorage storage_)
    {
        return new xAstmSpecimenInfo(storage_) { c01_SpecimenType = c01_SpecimenType, c02_SpecimenSource = c02_SpecimenSource };
    }
}
