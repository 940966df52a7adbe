/*
 * Holds query kinds with explicit values 0 to 12. Unlike the other kv enums it is int-based, not
 * byte-based.
 */
namespace prineTia.Framework
{
    public enum kvQueryType
    {
        None = 0,
        DataTable        = 1,
        Insert           = 2,
        ScalarString     = 3,
        ScalarInt        = 4,
        NonQuery         = 5,
        /// <summary>
        /// Paired operations sit together: lock and release, backup and restore, push and pull
        /// attachment.
        /// </summary>
        LockQuery        = 6,
        ReleaseLock      = 7,
        DbBackup         = 8,
        DbRestore        = 9,
        ExecScript       = 10,
        PushAttachment   = 11,
        PullAttachment   = 12,
    }
}
