/*
 * The backup dialog the MySQL database update shows before it runs scripts: it dumps the database
 * named in the connection string into the backup folder with 001 BackUp, then closes.
 * exitCondition holds the error, null when the backup worked. BackUp dumps only through rar and
 * with its own user, so compress_, showProgress and the connection's user are not used.
 */
using System;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BackUpMySqlDb;
using xUpdate.Framework;

namespace xdbBackup
{
    public class dbBackup : Form, IBackupCallBack
    {
        private string m_Database;
        private string m_BackupPath;
        private Label m_Status;

        public string exitCondition { get; private set; }

        public dbBackup(string connection_, string backupPath_, bool compress_, bool showProgress)
        {
            DbConnectionStringBuilder csb = new DbConnectionStringBuilder { ConnectionString = connection_ };
            m_Database = csb.ContainsKey("database") ? csb["database"].ToString() : string.Empty;
            m_BackupPath = backupPath_;

            m_Status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "Backing up " + m_Database + " to " + m_BackupPath };
            Controls.Add(m_Status);
            Text = "Database Backup";
            ClientSize = new Size(480, 80);
            StartPosition = FormStartPosition.CenterScreen;
            Shown += dbBackup_Shown;
        }

        private async void dbBackup_Shown(object sender_, EventArgs e_)
        {
            Directory.CreateDirectory(m_BackupPath);
            if (!await new BackUp(this).DumpDbCompressed(m_Database, m_BackupPath) && exitCondition == null)
                exitCondition = "Backup of " + m_Database + " failed";
            Close();
        }

        public void OnError(string message_)
        {
            if (exitCondition == null)
                exitCondition = message_;
        }

        public void OnDataReceived(string message_, bool fVerbose_)
        {
            this.InvokeIfRequired(f => m_Status.Text = message_);
        }
    }
}
