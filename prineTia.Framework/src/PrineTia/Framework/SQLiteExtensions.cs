/*
 * The calls on sqlite-net's SQLiteConnection that the code makes and the package lacks.
 */
using SQLite;

namespace prineTia.Framework
{
    public static class SQLiteExtensions
    {
        public static bool TableExists(this SQLiteConnection db_, string tableName_)
        {
            return db_.GetTableInfo(tableName_).Count > 0;
        }
    }
}
