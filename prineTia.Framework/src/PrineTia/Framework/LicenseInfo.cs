/*
 * Holds a client Guid and an expiry date kept as text, and Clone builds a new instance from both
 * fields through the protected copy constructor.
 */
using System;

namespace prineTia.Framework
{
    public class LicenseInfo
    {
        public Guid clientUid;
        public string clientExpDate;

        #region constants
        #endregion

        #region properties
        #endregion

        #region attributes
        #endregion

        #region construction
        public LicenseInfo()
        {
            DateTime exp = DateTime.MinValue;
            // The '/' in this format is the current culture's date separator, so a new instance
            // reads 0001/01/01 only where that separator is a slash.
            clientExpDate = exp.ToString("yyyy/MM/dd");
        }
        protected LicenseInfo(LicenseInfo other_)
        {
            DateTime exp = DateTime.MinValue;
            clientExpDate = exp.ToString("yyyy/MM/dd");
            clientUid = other_.clientUid;
            clientExpDate = other_.clientExpDate;
        }
        #endregion

        public object Clone()
        {
            return new LicenseInfo(this);
        }
    }
}
