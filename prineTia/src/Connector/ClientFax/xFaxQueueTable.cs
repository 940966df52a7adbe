/*
 * Keeps the outgoing fax queue as the queue table of a SQLite file. Each static method opens its
 * own connection to the file chosen for that call, creates the table when it is absent, does one
 * job and closes. Save queues a fax or puts an already queued one back to New, and Next picks the
 * next row to work on. Update writes chosen columns of one row, CleanupTable drops old failed rows
 * and Delete removes one row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;
using SQLite;

namespace prineTia.Connector.ClientFax
{
    [Table("queue")]
    public class xFaxQueueTable
    {
        public const string TableName = "queue";
        /// <summary>
        /// Used whenever a call passes no provider, so it must be set before such calls.
        /// </summary>
        public static Func<string> DbFilenameProvider;

        [PrimaryKey]
        public Guid message_uid { get; set; }
        /// <summary>
        /// Both stamps take the time this object is built, so a row inserted by Save is created and
        /// modified at the time of that Save.
        /// </summary>
        public DateTime created { get; set; } = DateTime.Now;
        public DateTime modified { get; set; } = DateTime.Now;
        public kvPriority priority { get; set; } = kvPriority.Normal;
        public string document_name { get; set; } = string.Empty;
        public string phone_number { get; set; } = string.Empty;
        public kvStatusCode status_code { get; set; } = kvStatusCode.New;
        public string status_message { get; set; } = string.Empty;
        public string transmission_info { get; set; } = string.Empty;
        public byte[] blob { get; set; } = new byte[] { };

        /// <summary>
        /// The per-call provider wins; if it is absent or returns null, the static provider is used
        /// instead.
        /// </summary>
        static string GetDbFilename(Func<string> thisCallDbFileNameProvider_) =>
            thisCallDbFileNameProvider_?.Invoke() ?? DbFilenameProvider.Invoke();

        public static void CreateTables(SQLiteConnection db_) =>
            db_.CreateTable<xFaxQueueTable>();

        public static void Save(xwmFax xwm_, Func<string> thisCallDbFileNameProvider = null)
        {
            using (var db = new SQLiteConnection(GetDbFilename(thisCallDbFileNameProvider), true))
            {
                CreateTables(db);
                // A known message_uid is not inserted again: only its status goes back to New and
                // modified is stamped, while document name, number, blob and priority keep their
                // first values.
                if (db.Table<xFaxQueueTable>().Where(itm => itm.message_uid == xwm_.MessageUid).Any())
                {
                    Update(
                        new
                        {
                            message_uid = xwm_.MessageUid,
                            status_code = kvStatusCode.New,
                            modified = DateTime.Now
                        },
                        thisCallDbFileNameProvider
                    );
                }
                else
                {
                    db.Insert(new xFaxQueueTable
                    {
                        message_uid = xwm_.MessageUid,
                        document_name = xwm_.DocumentName,
                        phone_number = xwm_.PhoneNumber.PhoneNumber,
                        status_code = kvStatusCode.New,
                        priority = xwm_.Priority,
                        blob = xwm_.BinaryBlob,
                    });
                }
            }
        }

        public static void CleanupTable(int maxAgeDays_, Func<string> thisCallDbFileNameProvider = null)
        {
            using (var db = new SQLiteConnection(GetDbFilename(thisCallDbFileNameProvider), true))
            {
                CreateTables(db);
                // The true passed to each connection stores DateTime as ticks, so modified is
                // compared in ticks. With maxAgeDays_ 7 the limit is 6,048,000,000,000 ticks, and
                // only Failure rows older than that are deleted, with the status passed by its
                // name.
                db.Execute(
                    "delete from queue where status_code = ? and (? - modified) > ?;",
                    args:
                    new object [] {
                        kvStatusCode.Failure.ToString(),
                        DateTime.Now.Ticks,
                        TimeSpan.FromDays(maxAgeDays_).Ticks
                    }
                );
            }
        }

        public static xFaxQueueTable Next(kvStatusCode status_, Func<string> thisCallDbFileNameProvider = null)
        {
            using (var db = new SQLiteConnection(GetDbFilename(thisCallDbFileNameProvider), true))
            {
                CreateTables(db);
                // The Where runs as SQL, but OrderBy with a comparer sorts all matching rows in
                // memory: lowest priority enum value first, then oldest created. The result is
                // null when nothing matches.
                return db.Table<xFaxQueueTable>()
                    .Where(itm => itm.status_code == status_ && itm.priority != kvPriority.Ignore)
                    .OrderBy(itm => itm.priority, Comparer<kvPriority>.Default)
                    .ThenBy(itm => itm.created, Comparer<DateTime>.Default)
                    .FirstOrDefault();
            }
        }

        public static xFaxQueueTable Next(kvStatusCode status_, List<string> ignoreNumbers_, Func<string> thisCallDbFileNameProvider = null)
        {
            using (var db = new SQLiteConnection(GetDbFilename(thisCallDbFileNameProvider), true))
            {
                CreateTables(db);
                // Numbers to skip are filtered in memory after sorting, by exact string match, and
                // the first remaining row is returned.
                return db.Table<xFaxQueueTable>()
                    .Where(itm => itm.status_code == status_ && itm.priority != kvPriority.Ignore)
                    .OrderBy(itm => itm.priority, Comparer<kvPriority>.Default)
                    .ThenBy(itm => itm.created, Comparer<DateTime>.Default)
                    .Where(itm => !ignoreNumbers_.Contains(itm.phone_number))
                    .FirstOrDefault();
            }
        }

        public static void Update(object fields_, Func<string> thisCallDbFileNameProvider = null)
        {
            using (var db = new SQLiteConnection(GetDbFilename(thisCallDbFileNameProvider), true))
            {
                CreateTables(db);
                // fields_ holds message_uid and only the columns to change.
                var props = fields_.GetType().GetProperties().Where(p => p.Name != "message_uid").ToList();
                db.Execute("update queue set " + string.Join(", ", props.Select(p => p.Name + " = ?")) + " where message_uid = ?",
                    props.Select(p => p.GetValue(fields_)).Concat(new[] { fields_.GetType().GetProperty("message_uid").GetValue(fields_) }).ToArray());
            }
        }

        public static void Delete(Guid message_uid_, Func<string> thisCallDbFileNameProvider = null)
        {
            using (var db = new SQLiteConnection(GetDbFilename(thisCallDbFileNameProvider), true))
            {
                CreateTables(db);
                // Deletes by primary key; a uid not in the table deletes nothing.
                db.Delete<xFaxQueueTable>(message_uid_);
            }
        }

        private class PriorityComparer : Comparer<kvPriority>
        {
            public override int Compare(kvPriority x, kvPriority y)
            {
                if (x < y) return 1;
                if (x > y) return -1;
                return 0;
            }
        }

        private class CreatedComparer : Comparer<DateTime>
        {
            public override int Compare(DateTime x, DateTime y) => x.CompareTo(y);
        }
    }
}
