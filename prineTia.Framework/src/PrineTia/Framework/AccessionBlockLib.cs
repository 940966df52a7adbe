/*
 * Public Clone methods build each copy through a protected copy constructor, so every field,
 * strings included, is assigned from the source one by one.
 */
using System.Data.SqlClient;

namespace prineTia.Framework {
  public class AccessionBlock {
    public string starting = string.Empty;
    public string ending = string.Empty;

    public AccessionBlock() { }

    //
    // Copy constructor
    //
    protected AccessionBlock(AccessionBlock other_) {
      starting = other_.starting;
      ending = other_.ending; ;
    }

    /// <summary>
    /// Returns object, so callers must cast the copy back to AccessionBlock.
    /// </summary>
    public object Clone() {
      return new AccessionBlock(this);
    }
  }

  public class RequiredFields {
    public int idx;
    /// <summary>
    /// These three strings start as null, unlike the other string fields, which start empty.
    /// </summary>
    public string clientUid;
    public string field_description;
    public string fdto;
    public string ftag = string.Empty;
    public string fdefault = string.Empty;
    public bool frequired = false;
    public bool fvisible = true;
    public string fid = string.Empty;

    public RequiredFields() { }

    //
    // Copy constructor
    //
    protected RequiredFields(RequiredFields other_) {
      idx = other_.idx;
      clientUid = other_.clientUid;
      field_description = other_.field_description;
      fdto = other_.fdto;
      ftag = other_.ftag;
      fdefault = other_.fdefault;
      frequired = other_.frequired;
      fvisible = other_.fvisible;
      fid = other_.fid;
    }

    /// <summary>
    /// Also returns object; the copy keeps the source's idx and clientUid.
    /// </summary>
    public object Clone() {
      return new RequiredFields(this);
    }
  }
}
