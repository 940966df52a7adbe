/*
 * The connector panel for a socket prineTia opens to a host (ClientSocket).
 */
namespace prineTia.Framework
{
    public class xClientSocketParamsWidget : xParamsPanel
    {
        public xClientSocketParamsWidget() : base("Connector")
        {
            AddText("Host Name", "host_name");
            AddText("Host Port", "port_number");
            AddLogLevel();
        }
    }
}
