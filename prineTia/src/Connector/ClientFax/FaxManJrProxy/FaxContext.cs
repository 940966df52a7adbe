/*
 * Per-fax state a device holds while sending: message ids, target number, document file paths,
 * current page and retry count.
 */
using System;

namespace prineTia.Connector.ClientFax.FaxManJrProxy
{
    internal class FaxContext
    {
        public Guid message_uid;
        public string message_uid_str;
        public string phone_number;
        public string pdf;
        public string tiff;
        public string fmf;
        public int currentPage;
        public int retry_count;
    }
}
