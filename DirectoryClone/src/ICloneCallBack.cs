/*
 * Declares callbacks that report error and data messages as strings.
 */
namespace DirectoryClone
{
    public interface ICloneCallBack
    {
        void OnError(string message);
        void OnDataReceived(string message);
    }
}
