/*
 * The SFTP connector's panel (ClientSftp); no code reads more than its log level.
 */
namespace prineTia.Framework
{
    public class xClientSftpParamsWidget : xParamsPanel
    {
        public xClientSftpParamsWidget() : base("Connector")
        {
            AddLogLevel();
        }
    }
}
