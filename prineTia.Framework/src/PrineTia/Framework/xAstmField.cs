/*
 * Models one field as a list of repeats, each a list of components; Contents joins repeats with
 * the repeat delimiter and each repeat with the component delimiter.
 */
using System.Collections.Generic;
using System.Linq;

namespace prineTia.Framework;

public class xAstmField
{
    #region Instance Members

    private xAstmStorage storage;
    private List<xAstmRepeat> repeats = new List<xAstmRepeat>();

    #endregion

    #region Constructors, Destructors, and Clone

    public xAstmField(xAstmStorage storage_)
    {
        storage = storage_;
    }

    #endregion
    
    public void AddRepeat(xAstmRepeat repeat_) => repeats.Add(repeat_);

    public string Contents => xUtil.JoinComponents(storage.RepeatDelimiter, repeats.Select(itm => itm.Contents).ToArray());

    /// <summary>
    /// Only the first repeat's components; with no repeats a fresh empty set is returned, so
    /// indexing it yields empty strings.
    /// </summary>
    public xAstmComponents Components => repeats.Count == 0 ? new xAstmComponents(storage) : repeats[0].comps;

    public int RepeatCount => repeats.Count;

    /// <summary>
    /// Past the end a new empty repeat is returned instead of throwing.
    /// </summary>
    public xAstmRepeat this[int idx_] => (repeats.Count > idx_ && repeats[idx_] != null) ? repeats[idx_] : new xAstmRepeat(storage);
}
