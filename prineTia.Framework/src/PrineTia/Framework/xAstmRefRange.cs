/*
 * A reference range (R.6): "low to high" in the first component, a description in the second.
 */
namespace prineTia.Framework;

public class xAstmRefRange : xIAstmSerializable
{
    private const string c_To = " to ";
    private xAstmStorage m_storage;

    public string c01_Lo = string.Empty;
    public string c01_Hi = string.Empty;
    public string c02_Description = string.Empty;

    public xAstmRefRange(xAstmStorage storage_)
    {
        m_storage = storage_;
    }

    /// <summary>
    /// Joins low and high with " to " and escapes the result as one component, ahead of the
    /// description. For example, Lo "3.5" and Hi "5.0" give "3.5 to 5.0".
    /// </summary>
    public string Serialize(eAstmSerializeInstructions instructions_)
    {
        return xUtil.JoinComponents(m_storage.ComponentDelimiter,
            m_storage.Escape(xUtil.JoinComponents(c_To, c01_Lo, c01_Hi), fPayload_: false),
            m_storage.Escape(c02_Description, fPayload_: false));
    }

    public xAstmRefRange Deserialize(xAstmRepeat repeat_)
    {
        string range = repeat_[0];
        // Splits at the first " to ". If there is none, the whole text goes to c01_Lo and c01_Hi
        // keeps its previous value.
        int to = range.IndexOf(c_To);
        if (to < 0)
        {
            c01_Lo = range;
        }
        else
        {
            c01_Lo = range.Substring(0, to);
            c01_Hi = range.Substring(to + c_To.Length);
        }
        c02_Description = repeat_[1];
        return this;
    }

    public xAstmRefRange Clone(xAstmStorage storage_)
    {
        return new xAstmRefRange(storage_) { c01_Lo = c01_Lo, c01_Hi = c01_Hi, c02_Description = c02_Description };
    }
}
