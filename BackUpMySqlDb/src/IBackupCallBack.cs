/*
 * Receives the tool output lines and error messages from BackUp's runs.
 */
namespace BackUpMySqlDb
{
    public interface IBackupCallBack
    {
        void OnError(string message);
        void OnDataReceived(string message, bool fVerbose);
    }
}
