/*
 * A universal test id (O.5, R.3, Q.5): test id^test name^^local test code, then any further
 * components the instrument sends (ExtraComps holds components 5 and up).
 */
using System.Collections.Generic;

namespace prineTia.Framework;

public class xAstmTestInfo : xIAstmSerializable
{
    private xAstmStorage m_storage;

    public string c01_TestId = string.Empty;
    public string c02_TestName = string.Empty;
    public string c04_TestCode = string.Empty;
    public List<string> ExtraComps = new List<string>();

    public xAstmTestInfo(xAstmStorage storage_)
    {
        m_storage = storage_;
    }

    /// <summary>
    /// Writes the test id, the name, an empty third component and then the local code, so
    /// c04_TestCode lands at index 3 where Deserialize reads it. ExtraComps are escaped the same
    /// way and passed along with them.
    /// </summary>
    public string Serialize(eAstmSerializeInstructions instructions_)
    {
        List<string> extra = new List<string>();
        foreach (string comp in ExtraComps)
            extra.Add(m_storage.Escape(comp, fPayload_: false));
        return xUtil.JoinComponents(true, m_storage.ComponentDelimiter, extra.ToArray(),
            m_storage.Escape(c01_TestId, fPayload_: false),
            m_storage.Escape(c02_TestName, fPayload_: false),
            string.Empty,
            m_storage.Escape(c04_TestCode, fPayload_: false));
    }

    /// <summary>
    /// Index 2, the third component, is not kept, so it comes back empty on Serialize. Every
    /// component from index 4 on is appended to ExtraComps in order.
    /// </summary>
    public xAstmTestInfo Deserialize(xAstmRepeat repeat_)
    {
        c01_TestId = repeat_[0];
        c02_TestName = repeat_[1];
        c04_TestCode = repeat_[3];
        for (int i = 4; i < repeat_.Count; i++)
            ExtraComps.Add(repeat_[i]);
        return this;
    }

    /// <summary>
    /// ExtraComps is copied into the new object's own list, so changing one list leaves the other
    /// unchanged.
    /// </summary>
    public xAstmTestInfo Clone(xAstmStorage storage_)
    {
        xAstmTestInfo test = new xAstmTestInfo(storage_);
        test.c01_TestId = c01_TestId;
        test.c02_TestName = c02_TestName;
        test.c04_TestCode = c04_TestCode;
        test.ExtraComps.AddRange(ExtraComps);
        return test;
    }
}
