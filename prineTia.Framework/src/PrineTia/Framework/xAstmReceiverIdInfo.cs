/*
 * The receiver id of an H record (H.10); only its first component is used.
 */
namespace prineTia.Framework;

public class xAstmReceiverIdInfo : xIAstmSerializable
{
    private xAstmStorage m_storage;

    public string c01_c1 = string.Empty;

    public xAstmReceiverIdInfo(xAstmStorage storage_)
    {
        m_storage = storage_;
    }

    public string Serialize(eAstmSerializeInstructions instructions_)
    {
        return m_storage.Escape(c01_c1, fPayload_: false);
    }

    public xAstmReceiverIdInfo Deserialize(xAstmRepeat repeat_)
    {
        c01_c1 = repeat_[0];
        return this;
    }

    public xAstmReceiverIdInfo Clone(xAstmStorage storage_)
    {
        return new xAstmReceiverIdInfo(storage_) { c01_c1 = c01_c1 };
    }
}
