/*
 * The updater's window: 022's xUpdateControl and a Close button. Once shown it reads the
 * Config.xml into xUpdateConfig's queues, downloads and extracts the items still queued and runs
 * the database scripts, then leaves the log on screen until Close. ExitCode is the program's.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using xUpdate.Framework;

namespace xUpdate
{
    public class UpdateForm : Form
    {
        private string m_ConfigFile;
        private xUpdateControl m_Control;
        private Button m_Close;
        private bool m_Cancelled;

        public int ExitCode { get; private set; } = 1;

        public UpdateForm(string configFile_, string logFile_)
        {
            m_ConfigFile = configFile_;
            m_Control = new xUpdateControl { Dock = DockStyle.Fill };
            m_Close = new Button { Text = "Close", Enabled = false };
            m_Close.Click += (s, e) => Close();
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.Add(m_Close);
            Controls.Add(m_Control);
            Controls.Add(buttons);
            ClientSize = new Size(901, 310);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "TorsaLor Product Update";

            m_Control.Initialize(logFile_);
            xUpdateHelper.Initialize(m_Control);
            WebDownload.Initialize(m_Control);
            // The update runs on this thread: repaint after each line.
            m_Control.updateControl = Application.DoEvents;
            Shown += (s, e) => { ExitCode = RunUpdate(); m_Close.Enabled = true; };
        }

        private int RunUpdate()
        {
            try
            {
                if (!xUpdateConfig.Initialize(m_ConfigFile, AskRetry))
                    return m_Cancelled ? 3 : 1;

                // Items that need no update have a null dstPath.
                var downloads = xUpdateConfig.m_DownloadList.Where(d => d.dstPath != null).ToList();
                if (downloads.Count == 0 && xUpdateConfig.m_ScriptList.Count == 0)
                {
                    m_Control.rtbAdd("Nothing to update");
                    return 2;
                }
                foreach (xUpdateDownload item in downloads)
                {
                    WebDownload.DownloadWait(item);
                    if (WebDownload.downloadState != DownloadState.Complete)
                        return 1;
                }
                bool fOkay = true;
                foreach (xUpdateExtract item in xUpdateConfig.m_ExtractList.Where(x => x.dstPath != null))
                    fOkay &= xUpdateHelper.Extract(item);
                foreach (xUpdateScript script in xUpdateConfig.m_ScriptList)
                    xUpdateHelper.UpdateDatabaseInfo(script);

                m_Control.rtbAdd(fOkay ? "Update Complete" : "** ERROR ** Update finished with errors", !fOkay);
                return fOkay ? 0 : 1;
            }
            catch (Exception x)
            {
                m_Control.rtbAdd("** ERROR ** " + x.Message, true);
                return 1;
            }
        }

        // xUpdateConfig asks while a program to update is still running: Retry checks again.
        private bool AskRetry(string msg_)
        {
            m_Cancelled = MessageBox.Show(this, msg_, Text, MessageBoxButtons.RetryCancel) != DialogResult.Retry;
            return !m_Cancelled;
        }
    }
}
