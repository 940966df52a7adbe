/*
 * Holds one test's code, name, container, instructions and an orderOrder string, each starting
 * empty rather than null. Clone copies the five strings into a new instance through the protected
 * copy constructor, so a caller can change a clone's fields without touching the source.
 */
namespace prineTia.Framework
{
    public class TestInfo
    {
        public string orderCode = string.Empty;
        public string orderName = string.Empty;
        public string orderContainer = string.Empty;
        public string orderInstructions = string.Empty;
        public string orderOrder = string.Empty;

        #region constants
        #endregion

        #region properties
        #endregion

        #region attributes
        #endregion

        #region construction
        public TestInfo()
        {
        }
        protected TestInfo(TestInfo other_)
        {
            orderCode = other_.orderCode;
            orderName = other_.orderName;
            orderContainer = other_.orderContainer;
            orderInstructions = other_.orderInstructions;
            orderOrder = other_.orderOrder;
        }
        #endregion

        public object Clone()
        {
            return new TestInfo(this);
        }
    }
}
