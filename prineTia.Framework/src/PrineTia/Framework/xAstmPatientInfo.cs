/*
 * A patient name (P.6): last name^first name^middle initial^suffix.
 */
namespace prineTia.Framework;

/// <summary>
/// Keeps the storage it was made for, so escaping in Serialize uses that message's delimiters.
/// </summary>
public class xAstmPatientInfo : xIAstmSerializable
{
    private xAstmStorage m_storage;

    public string c01_LastName = string.Empty;
    public string c02_FirstName = string.Empty;
    public string c03_Initial = string.Empty;
    public string c04_Suffix = string.Empty;

    public xAstmPatientInfo(xAstmStorage storage_)
    {
        m_storage = storage_;
    }

    public string Serialize(eAstmSerializeInstructions instructions_)
    {
        // The four parts are escaped with fPayload_ false and joined in order with the storage's
        // component delimiter.
        return xUtil.JoinComponents(m_storage.ComponentDelimiter,
            m_storage.Escape(c01_LastName, fPayload_: false),
            m_storage.Escape(c02_FirstName, fPayload_: false),
            m_storage.Escape(c03_Initial, fPayload_: false),
            m_storage.Escape(c04_Suffix, fPayload_: false));
    }

    /// <summary>
    /// Components 0 to 3 of one repeat fill the name parts in order; returning this lets the call
    /// follow the constructor, as the P record does.
    /// </summary>
    public xAstmPatientInfo Deserialize(xAstmRepeat repeat_)
    {
        c01_LastName = repeat_[0];
        c02_FirstName = repeat_[1];
        c03_Initial = repeat_[2];
        c04_Suffix = repeat_[3];
        return this;
    }

    public xAstmPatientInfo Clone(xAstmStorage storage_)
    {
        // The copy is bound to storage_, so it escapes with that storage's delimiters.
        return new xAstmPatientInfo(storage_) { c01_LastName = c01_LastName, c02_FirstName = c02_FirstName, c03_Initial = c03_Initial, c04_Suffix = c04_Suffix };
    }
}
