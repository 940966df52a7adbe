namespace prineTia.Framework
{
    public class PhoneNumberInfo
    {
        public kvKey PhoneType = null;
        public string PhoneNumber;

        public PhoneNumberInfo() { }
        public PhoneNumberInfo(PhoneNumberInfo other_)
        {
            PhoneType = other_.PhoneType;
            PhoneNumber = other_.PhoneNumber;
        }
    }
}
