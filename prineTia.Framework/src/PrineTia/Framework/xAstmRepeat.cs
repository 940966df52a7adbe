/*
 * One repeat of a field; its components live in comps, which is internal so xAstmField.Components
 * can hand out the first repeat's list directly.
 */
namespace prineTia.Framework;

public class xAstmRepeat
{
    private   xAstmStorage storage;
    internal xAstmComponents comps;

    public void AddComponent(string comp_) => comps.Add(comp_);

    public xAstmRepeat(xAstmStorage storage_)
    {
        storage = storage_;
        comps   = new xAstmComponents(storage);
    }

    public string Contents => comps.Contents;
    public int Count => comps.Count;

    public string this[int idx_] => comps[idx_];
}
