/*
 * A physician (P.14, O.17): id^last name^first name^middle initial^suffix^title.
 */
namespace prineTia.Framework;

/// <summary>
/// Keeps the storage it was made for, so escaping in Serialize uses that message's delimiters.
/// </summary>
public class xAstmPhysicianInfo : xIAstmSerializable
{
    private xAstmStorage m_storage;

    public string c01_ID = string.Empty;
    public string c02_LastName = string.Empty;
    public string c03_FirstName = string.Empty;
    public string c04_Initial = string.Empty;
    public string c05_Suffix = string.Empty;
    public string c06_Title = string.Empty;

    public xAstmPhysicianInfo(xAstmStorage storage_)
    {
        m_storage = storage_;
    }

    public string Serialize(eAstmSerializeInstructions instructions_)
    {
        // The six parts are escaped with fPayload_ false and joined in order with the storage's
        // component delimiter, id first.
        return xUtil.JoinComponents(m_storage.ComponentDelimiter,
            m_storage.Escape(c01_ID, fPayload_: false),
            m_storage.Escape(c02_LastName, fPayload_: false),
            m_storage.Escape(c03_FirstName, fPayload_: false),
            m_storage.Escape(c04_Initial, fPayload_: false),
            m_storage.Escape(c05_Suffix, fPayload_: false),
            m_storage.Escape(c06_Title, fPayload_: false));
    }

    public xAstmPhysicianInfo Deserialize(xAstmRepeat repeat_)
    {
        // Components 0 to 5 of one repeat fill id, last name, first name, initial, suffix and
        // title in order; this is returned so the call can follow the constructor.
        c01_ID = repeat_[0];
        c02_LastName = repeat_[1];
        c03_FirstName = repeat_[2];
        c04_Initial = repeat_[3];
        c05_Suffix = repeat_[4];
        c06_Title = repeat_[5];
        return this;
    }

    public xAstmPhysicianInfo Clone(xAstmStorage storage_)
    {
        // The copy is bound to storage_, so it escapes with that storage's delimiters.
        return new xAstmPhysicianInfo(storage_) { c01_ID = c01_ID, c02_LastName = c02_LastName, c03_FirstName = c03_FirstName, c04_Initial = c04_Initial, c05_Suffix = c05_Suffix, c06_Title = c06_Title };
    }
}
