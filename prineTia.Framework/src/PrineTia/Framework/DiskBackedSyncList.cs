/*
 * A SyncList whose entries also live in an SQLite file (<dir>/<module>-queue.db and the like), so
 * that they survive a restart: each entry is kept in table queue as its IDiskQueueEntry
 * serialization, with its uid, timestamp, status and type beside it, in the order it was added.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace prineTia.Framework
{
    public class DiskBackedSyncList<T> : SyncList<T> where T : class, IDiskQueueEntry
    {
        private readonly ILogger m_log;
        private readonly string m_path;

        public DiskBackedSyncList(ILogger log_, string path_)
        {
            m_log = log_;
            m_path = path_;
            using (var db = Open())
                db.Execute("create table if not exists queue (id integer primary key autoincrement, entry_uid text not null unique, timestamp integer, status integer, type text, blob blob)");
        }

        public override void Add(T item_)
        {
            lock (m_lock)
            {
                base.Add(item_);
                WriteToDiskOnly(item_);
            }
        }

        public override bool Remove(T item_)
        {
            lock (m_lock)
            {
                DeleteFromDisk(item_);
                return base.Remove(item_);
            }
        }

        public override T Next()
        {
            lock (m_lock)
            {
                T item = base.Next();
                if (item != null)
                    DeleteFromDisk(item);
                return item;
            }
        }

        /// <summary>
        /// Writes the entry to the file (replacing the row with its uid) without adding it to the list.
        /// </summary>
        public void WriteToDiskOnly(T item_)
        {
            if (item_.DQE_Timestamp == default(DateTime))
                item_.DQE_Timestamp = DateTime.Now;
            var pb = new PacketBuffer();
            item_.DQE_Serialize(pb);
            using (var db = Open())
                db.Execute("insert into queue (entry_uid, timestamp, status, type, blob) values (?, ?, ?, ?, ?) " +
                    "on conflict(entry_uid) do update set timestamp = excluded.timestamp, status = excluded.status, type = excluded.type, blob = excluded.blob",
                    item_.DQE_EntryUid.ToString(), item_.DQE_Timestamp.Ticks, (int)item_.DQE_Status, item_.GetType().AssemblyQualifiedName, pb.GetRangeCopy(0, pb.Length));
        }

        /// <summary>
        /// Replaces the list with every entry of the file, oldest first.
        /// </summary>
        public void ReadFromDisk()
        {
            Load("select * from queue order by id");
        }

        /// <summary>
        /// Replaces the list with the one entry of the file whose uid is given.
        /// </summary>
        public void ReadFromDisk(Guid entryUid_)
        {
            Load("select * from queue where entry_uid = ?", entryUid_.ToString());
        }

        /// <summary>
        /// Deletes the oldest entries, from the file and the list, until at most keep_ remain.
        /// </summary>
        public void RemoveOldest(int keep_)
        {
            lock (m_lock)
            {
                using (var db = Open())
                {
                    var old = db.Query<DiskQueueRow>("select entry_uid from queue order by id desc limit -1 offset ?", Math.Max(keep_, 0));
                    foreach (var row in old)
                    {
                        db.Execute("delete from queue where entry_uid = ?", row.entry_uid);
                        m_list.RemoveAll((e) => e.DQE_EntryUid.ToString() == row.entry_uid);
                    }
                }
            }
        }

        private void Load(string sql_, params object[] args_)
        {
            lock (m_lock)
            {
                m_list.Clear();
                using (var db = Open())
                {
                    foreach (var row in db.Query<DiskQueueRow>(sql_, args_))
                    {
                        try
                        {
                            Type type = typeof(T).IsAbstract ? Type.GetType(row.type, true) : typeof(T);
                            T item = (T)Activator.CreateInstance(type);
                            item.DQE_Deserialize(new PacketBuffer(row.blob, false));
                            item.DQE_Timestamp = new DateTime(row.timestamp);
                            item.DQE_Status = (kvStatusCode)row.status;
                            m_list.Add(item);
                        }
                        catch (Exception ex)
                        {
                            m_log?.Error("Unable to read entry {0} from {1}: {2}", row.entry_uid, m_path, ex.Message);
                        }
                    }
                }
            }
        }

        private void DeleteFromDisk(T item_)
        {
            using (var db = Open())
                db.Execute("delete from queue where entry_uid = ?", item_.DQE_EntryUid.ToString());
        }

        private SQLiteConnection Open() => new SQLiteConnection(m_path, true);
    }

    internal class DiskQueueRow
    {
        public string entry_uid { get; set; }
        public long timestamp { get; set; }
        public int status { get; set; }
        public string type { get; set; }
        public byte[] blob { get; set; }
    }
}
