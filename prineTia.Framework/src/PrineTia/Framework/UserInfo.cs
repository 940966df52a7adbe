/*
 * Holds a user's numeric Uid, code, first and last names, login and password as public fields,
 * with the strings starting empty; Clone copies all six fields into a new instance through the
 * protected copy constructor.
 */
namespace prineTia.Framework
{
    public class UserInfo
    {
        /// <summary>
        /// A default instance keeps -1 here until a caller assigns a Uid.
        /// </summary>
        public int Uid = -1;
        public string userCode = string.Empty;
        public string userFname = string.Empty;
        public string userLname = string.Empty;
        public string userLogin = string.Empty;
        public string userPassword = string.Empty;


        #region constants
        #endregion

        #region properties
        #endregion

        #region attributes
        #endregion

        #region construction
        public UserInfo()
        {
        }
        protected UserInfo(UserInfo other_)
        {
            Uid = other_.Uid;
            userCode = other_.userCode;
            userFname = other_.userFname;
            userLname = other_.userLname;
            userLogin = other_.userLogin;
            userPassword = other_.userPassword;
        }
        #endregion

        public object Clone()
        {
            return new UserInfo(this);
        }
    }
}
