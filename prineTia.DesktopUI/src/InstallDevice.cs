/*
 * Plain data holder: five public integer fields, no behavior.
 */
namespace prineTia.DesktopUI
{
    public class InstallDevice
    {
        public int instruments;
        public int hostOrders;
        public int hostResults;
        public int hostCharges;
        public int hostADT;
    }
}
