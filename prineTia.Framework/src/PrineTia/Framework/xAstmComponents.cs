/*
 * Holds the components of one repeat in order; Contents joins them with the storage's component
 * delimiter.
 */
using System.Collections.Generic;
using System.Linq;

namespace prineTia.Framework;

public class xAstmComponents
{
    #region Instance Members

    private xAstmStorage storage;
    private List<string> comps = new List<string>();

    #endregion

    #region Constructors, Destructors, and Clone

    public xAstmComponents(xAstmStorage storage_)
    {
        storage = storage_;
    }

    #endregion

    public void Add(string comp_) => comps.Add(comp_);

    public int Count => comps.Count;

    public string Contents => xUtil.JoinComponents(storage.ComponentDelimiter, comps.ToArray());

    /// <summary>
    /// Out-of-range or null entries read as an empty string, so optional components can be read
    /// without bounds checks.
    /// </summary>
    public string this[int idx_] => (idx_ >= 0 && comps.Count > idx_ && comps[idx_] != null) ? comps[idx_] : string.Empty;
}
