/*
 * The module editor's panel for a host that sends to prineTia: how many messages its log keeps and
 * whether each message is acknowledged.
 */
namespace prineTia.Framework
{
    public class xHostInBoundParamsWidget : xParamsPanel
    {
        public xHostInBoundParamsWidget(ConfigDb db_, InstallDb dbi_) : base("Host")
        {
            AddText("Message Log Limit", "message_log_limit", "50");
            AddCheck("Send ACK", "send_ack", true);
        }
    }
}
