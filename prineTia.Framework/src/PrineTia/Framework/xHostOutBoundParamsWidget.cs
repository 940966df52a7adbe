/*
 * The module editor's panel for a host that prineTia sends to: how many messages its log keeps.
 */
namespace prineTia.Framework
{
    public class xHostOutBoundParamsWidget : xParamsPanel
    {
        public xHostOutBoundParamsWidget(ConfigDb db_, InstallDb dbi_) : base("Host")
        {
            AddText("Message Log Limit", "message_log_limit", "50");
        }
    }
}
