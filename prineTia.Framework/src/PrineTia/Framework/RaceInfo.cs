/*
 * Holds a race code, description and integer type, starting as empty strings and zero; Clone
 * returns a new instance built from these three fields by the copy constructor.
 */
namespace prineTia.Framework
{
    public class RaceInfo
    {
        public string code = string.Empty;
        public string desc = string.Empty;
        public int type = 0;

        #region constants
        #endregion

        #region properties
        #endregion

        #region attributes
        #endregion

        #region construction
        public RaceInfo() { }
        protected RaceInfo(RaceInfo other_)
        {
            code = other_.code;
            desc = other_.desc;
            type = other_.type;
        }
        #endregion

        public object Clone()
        {
            return new RaceInfo(this);
        }
    }
}
