/*
 * The progress states xLab's tools report in (xLab.Enums.State): CloneDirectory.CloneDirAsync posts
 * InProgress (with the total), Completed (per file), Error and Done; the migration program (064)
 * waits for them under its own names, Loading and Running.
 */
namespace xLab.Enums
{
    public enum State
    {
        InProgress,
        Completed,
        Error,
        Done,

        // 064 MigrateWs
        Loading = InProgress,
        Running = Completed,
    }
}
