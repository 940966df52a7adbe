/*
 * Pairs a FaxManJr Faxing object, bound to its modem at construction, with the fax context it is
 * serving.
 */
using DataTech.FaxManJr;

namespace prineTia.Connector.ClientFax.FaxManJrProxy
{
    internal class FaxDevice
    {
        public readonly Faxing faxing;

        public FaxContext context;

        public FaxDevice(
            Faxing faxing_,
            Modem mdm_)
        {
            this.faxing = faxing_;
            this.faxing.Modem = mdm_;
        }
    }
}
