/*
 * Carries one physician's numeric id, code, NPI and name parts as public fields. Clone goes
 * through the protected copy constructor, which copies every field, so a clone matches its source
 * field for field.
 */
namespace prineTia.Framework
{
    public class PhysicianInfo
    {
        public int physicianId;
        public string physicianCode;
        public string physicianNPI;
        public string physicianLastName;
        public string physicianFirstName;
        public string physicianMiddle;

        #region constants
        #endregion

        #region properties
        #endregion

        #region attributes
        #endregion

        #region construction
        public PhysicianInfo()
        {
        }
        /// <summary>
        /// Copies are made through Clone, so a field added to the class must also be copied here or
        /// clones will lose it.
        /// </summary>
        protected PhysicianInfo(PhysicianInfo other_)
        {
            physicianId = other_.physicianId;
            physicianCode = other_.physicianCode;
            physicianNPI = other_.physicianNPI;
            physicianLastName = other_.physicianLastName;
            physicianFirstName = other_.physicianFirstName;
            physicianMiddle = other_.physicianMiddle;
        }
        #endregion

        public object Clone()
        {
            return new PhysicianInfo(this);
        }
    }
}
