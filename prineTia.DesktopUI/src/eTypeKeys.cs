/*
 * Holds six string key constants. Because they are const, their values are copied into callers at
 * compile time.
 */
namespace prineTia.DesktopUI
{
    public class eTypeKeys
    {
        public const string kInst = "Instruments";
        public const string kOrders = "HostOrders";
        public const string kResults = "HostResults";
        public const string kCharges = "HostBilling";
        public const string kADT = "HostADT";
        public const string kRefLab = "ReferenceLab";
    }
}
