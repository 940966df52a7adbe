/*
 * Holds a relationship's id, code and description, which start as 0 and empty strings rather than
 * null; Clone builds a new instance from all three through the protected copy constructor.
 */
namespace prineTia.Framework
{
    public class RelationshipInfo
    {
        public int Id = 0;
        public string Code = string.Empty;
        public string Description = string.Empty;

        #region constants
        #endregion

        #region properties
        #endregion

        #region attributes
        #endregion

        #region construction
        public RelationshipInfo() { }
        protected RelationshipInfo(RelationshipInfo other_)
        {
            Id = other_.Id;
            Code = other_.Code;
            Description = other_.Description;
        }
        #endregion

        public object Clone()
        {
            return new RelationshipInfo(this);
        }
    }
}
