/*
 * Pairs a phone number string with its kvKey type, and the copy constructor copies both fields.
 */
namespace prineTia.Framework
{
    public class PhoneNumberInfo
    {
        public kvKey PhoneType;
        public string PhoneNumber;

        public PhoneNumberInfo() { }
        public PhoneNumberInfo(PhoneNumberInfo other_)
        {
            PhoneType = other_.PhoneType;
            PhoneNumber = other_.PhoneNumber;
        }
    }
}
