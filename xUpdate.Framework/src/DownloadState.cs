/*
 * Possible states of a download: none, downloading, complete, error or finishing.
 */
namespace xUpdate.Framework
{
    public enum DownloadState
    {
        None,
        Downloading,
        Complete,
        Error,
        Finishing
    }

}
