/*
 * Declares the numbered states a download can be in, from None to Finishing.
 */
namespace MigrateWsTo20
{
    public enum DownloadState
    {
        None = 0,
        Downloading = 1,
        Complete = 2,
        Error = 3,
        Finishing = 4
    }
}
