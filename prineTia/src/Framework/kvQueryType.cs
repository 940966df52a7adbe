/*
 * Int-backed query kinds: table, insert and scalar reads, non-queries, lock and release, database
 * backup and restore, script execution, and attachment push and pull, with None at zero.
 */
namespace prineTia.Framework
{
    public enum kvQueryType
    {
        None,
        DataTable,
        Insert,
        ScalarString,
        ScalarInt,
        NonQuery,
        LockQuery,
        ReleaseLock,
        DbBackup,
        DbRestore,
        ExecScript,
        PushAttachment,
        PullAttachment

    }
}
