/*
 * Describes one field's setup for a client: a tag, a default value, whether it is required and
 * visible, descriptive text, an index and the client Uid as text. A new instance is optional and
 * visible, with an empty tag, default and id, while field_description, fdto and clientUid start as
 * null. Clone copies all nine fields through the protected copy constructor.
 */
namespace prineTia.Framework
{
    public class RequiredFieldsInfo
    {
        public int idx;
        public string clientUid;
        public string ftag = string.Empty;
        public string fdefault = string.Empty;
        public bool frequired = false;
        public bool fvisible = true;
        public string fid = string.Empty;
        public string field_description;
        public string fdto;

        #region constants
        #endregion

        #region properties
        #endregion

        #region attributes
        #endregion

        #region construction
        public RequiredFieldsInfo()
        {
        }
        protected RequiredFieldsInfo(RequiredFieldsInfo other_)
        {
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
        #endregion

        public object Clone()
        {
            return new RequiredFieldsInfo(this);
        }
    }
}
