/*
 * Updates installed program folders from a configured HTTPS server through a single form. On load
 * it works out the install and data paths, opens a timestamped log, and records which of the two
 * program folders exist. Clicking Update backs up each present folder, then queues its download
 * entry and hands the queue to DownloadUnZipAsync. That method downloads and then extracts each
 * entry in turn. All status text goes through rtbAdd or RtbAdd to both the log file and the text
 * box, and progress updates from background work are passed through InvokeIfRequired.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime;
using System.Windows.Forms;
using System.Configuration;

using System.Security.Cryptography;
using FileDownloader;
using FileExtractor;
using AsyncTypes;
using Extensions;
using prineTia.Framework;
using xUpdateDownload = xUpdate.Framework.xUpdateDownload;

namespace V10.Update
{
    public partial class V10Update : Form
    {
        public V10Update()
        {
            InitializeComponent();
        }

        private void V20Update_Shown(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Path of the current run's log; every rtbAdd call appends here, so it must be set before
        /// the first message is written.
        /// </summary>
        string m_LogFile;
        string m_TorsaLorData;
        string m_TorsaLorProg;
        string m_TorsaLor_xLab;
        string m_TorsaLor_DataServer;
        string m_TorsaLor_Redistributables;
        /// <summary>
        /// Set by V20Update_Load when the matching bin folder exists, and read by btn_Update_Click
        /// to decide what to back up and download.
        /// </summary>
        bool m_UpdateDs;
        bool m_UpdatexLab;
        /// <summary>
        /// Replaced with a new source before each download and each extraction step; only the
        /// download receives its token.
        /// </summary>
        CancellationTokenSource m_cts;
        private void V20Update_Load(object sender, EventArgs e)
        {
            m_TorsaLorData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor");
            m_TorsaLorProg = Path.Combine(@"C:\Program Files", "TorsaLor");
            m_TorsaLor_xLab = Path.Combine(m_TorsaLorProg, "xLab", "bin");
            m_TorsaLor_DataServer = Path.Combine(m_TorsaLorProg, "xDataServer", "bin");
            m_TorsaLor_Redistributables = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables");
            // Must run before any rtbAdd call, because rtbAdd writes to m_LogFile and
            // createLogFile fills it in first.
            createLogFile();
            rtbAdd("Checking " + m_TorsaLor_xLab);
            // A missing xLab folder adds no message of its own, unlike the DataServer check below.
            if (Directory.Exists(m_TorsaLor_xLab))
            {
                rtbAdd("xLab will be updated");
                m_UpdatexLab = true;
            }
            rtbAdd("Checking " + m_TorsaLor_DataServer);
            if (Directory.Exists(m_TorsaLor_DataServer))
            {
                rtbAdd("DataServer will be updated");
                m_UpdateDs = true;
            }
            else
            {
                rtbAdd("DataServer will not be updated.  It is not on this machine");
            }
            // With nothing to update, Update is disabled and Done is shown, so Done is the only
            // way forward.
            if (!m_UpdateDs && !m_UpdatexLab)
            {
                rtbAdd("Neither the DataServer or xLab resides on this computer", true);
                btn_Update.Enabled = false;
                btn_Cancel.Visible = true;
            }
        }

        private void createLogFile()
        {
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "installLog");
            // The name carries the start time to the second, so two runs started in the same
            // second append to one file.
            string fileName = "V10Update-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
            if (!Directory.Exists(logPath)) Directory.CreateDirectory(logPath);
            m_LogFile = Path.Combine(logPath, fileName);
            rtbAdd("Log File Created at: " + m_LogFile);
        }

        /// <summary>
        /// Writes to the log file first and then to the text box, so a failure to write the log
        /// stops the line from showing on screen too.
        /// </summary>
        public void rtbAdd(string text_, bool error_ = false)
        {
            File.AppendAllText(m_LogFile, text_ + Environment.NewLine);
            if (error_)
            {
                // Only the text appended next is coloured; the colour is set back to ForeColor
                // afterwards so later lines are not red.
                rtb_Progress.SelectionColor = Color.Red;
            }
            rtb_Progress.AppendText(text_);
            rtb_Progress.AppendText(Environment.NewLine);
            rtb_Progress.SelectionColor = rtb_Progress.ForeColor;
            rtb_Progress.ScrollToCaret();
            // Forces a repaint so each line appears at once, even while other work is still
            // running.
            rtb_Progress.Refresh();
        }

        public void ResetProgress(int max_)
        {
            Pb_Download.Reset(max_);
        }

        /// <summary>
        /// Routes downloader and extractor callbacks by state: only extracting advances the bar,
        /// completed fills it, and error logs the message in red.
        /// </summary>
        public void IncProgress(State state, string msg, long totalFiles, long filesExtracted)
        {
            switch (state)
            {
                default:
                    break;
                case State.downloading:
                    // Every downloading callback calls Reset on the bar with 100.
                    Pb_Download.Reset(100);
                    if (string.IsNullOrWhiteSpace(msg)) break;

                    rtb_Progress.RtbAdd(msg, m_LogFile);
                    break;
                case State.extracting:
                    Pb_Download.Inc(state, msg, totalFiles, filesExtracted);
                    if (string.IsNullOrWhiteSpace(msg)) break;

                    rtb_Progress.RtbAdd(msg, m_LogFile);
                    break;
                case State.completed:
                    // Fills the bar directly, since the int overload below does not apply a value
                    // equal to Maximum.
                    Pb_Download.Value = Pb_Download.Maximum;
                    if (!string.IsNullOrWhiteSpace(msg))
                    {
                        rtb_Progress.RtbAdd(msg, m_LogFile);
                    }
                    break;
                case State.error:
                    rtb_Progress.RtbAdd(msg, m_LogFile, true);
                    break;
            }
        }

        public void IncProgress(int progressPercent)
        {
            // A percent equal to or above Maximum is ignored; for example, with Maximum 100, a
            // value of 100 leaves the bar where it was.
            if (progressPercent < Pb_Download.Maximum)
            {
                Pb_Download.Value = progressPercent;
                Pb_Download.Refresh();
            }
        }

        public void IncProgress()
        {
            // Stops at Maximum, so extra calls beyond the file count leave the bar full rather
            // than overflowing it.
            if (Pb_Download.Value < Pb_Download.Maximum)
            {
                Pb_Download.Value++;
                Pb_Download.Refresh();
            }
        }

        private async void btn_Update_Click(object sender, EventArgs e)
        {
            // Disabled at once, so a second click cannot start a second backup and download pass.
            btn_Update.Enabled = false;
            string ds_remote_path = @"xDataServer\Version1910\Release\DataServer.zip";
            string xLab_workstation = @"xLab\Version1910\Release\bin.zip";
            Dictionary<string, xUpdateDownload> installs = new Dictionary<string, xUpdateDownload>();

            if (m_UpdateDs)
            {
                // The service check and stop run before the DataServer folder is backed up and
                // later overwritten by extraction.
                this.InvokeIfRequired(code => rtbAdd("Stopping xDataServer Service if it is installed"));
                if (ServiceInstaller.ServiceIsInstalled("xDataServer"))
                {
                    ServiceInstaller.StopService("xDataServer");
                }
                installs.Add("DataServer", new xUpdateDownload()
                {
                    ftpPath = Unix(ds_remote_path),
                    dstPath = Path.Combine(m_TorsaLor_Redistributables, "xDataServer", "DataServer.zip"),
                    UnzipPath = m_TorsaLor_DataServer
                });
                this.InvokeIfRequired(code => rtbAdd("Backup up " + m_TorsaLor_DataServer + " to " + Path.Combine(m_TorsaLorProg, "xDataServer", "binbackup")));
                // If the backup fails, the method returns before anything is queued, so nothing is
                // downloaded and only Done is shown.
                if (!await CloneDirectoryAsync(m_TorsaLor_DataServer, Path.Combine(m_TorsaLorProg, "xDataServer", "binbackup")))
                {
                    btn_Cancel.Visible = true;
                    return;
                }
            }

            if (m_UpdatexLab)
            {
                installs.Add("Workstation", new xUpdateDownload()
                {
                    ftpPath = Unix(xLab_workstation),
                    dstPath = Path.Combine(m_TorsaLor_Redistributables, "xLab", "bin.Zip"),
                    UnzipPath = m_TorsaLor_xLab
                });
                this.InvokeIfRequired(code => rtbAdd("Backup up " + m_TorsaLor_xLab + " to " + Path.Combine(m_TorsaLorProg, "xLab", "binbackup")));
                if (!await CloneDirectoryAsync(m_TorsaLor_xLab, Path.Combine(m_TorsaLorProg, "xLab", "binbackup")))
                {
                    btn_Cancel.Visible = true;
                    return;
                }
            }

            // The queue is filled only after every needed backup has succeeded.
            foreach (KeyValuePair<string, xUpdateDownload> updateDownload in installs)
            {
                m_DlQue.Enqueue(updateDownload.Value);
            }

            await DownloadUnZipAsync();
            // Done is shown whatever DownloadUnZipAsync returns, since its result is not checked.
            btn_Cancel.Visible = true;
        }

        Queue<xUpdateDownload> m_DlQue = new Queue<xUpdateDownload>();
        /// <summary>
        /// Sets the bar maximum to the number of files under src, so each copied file in
        /// CloneDirectory advances it by one.
        /// </summary>
        private Task<bool> CloneDirectoryAsync(string src, string dest)
        {
            this.InvokeIfRequired(code => ResetProgress(GetFileCount(src)));

            this.InvokeIfRequired(code => rtbAdd("Backup up " + src + " to " + dest));

            return Task.Factory.StartNew(() => CloneDirectory(src, dest));
        }

        private int GetFileCount(string directory)
        {
            // Counts files in all subdirectories, which matches the files CloneDirectory copies
            // recursively.
            int count = Directory.EnumerateFiles(directory ?? "", "*.*", SearchOption.AllDirectories).Select(file => file).Count();
            return count;
        }

        /// <summary>
        /// Recreates root's tree under dest, handling subfolders before the files at each level and
        /// overwriting files that already exist. For example, three top-level files plus two in one
        /// subfolder give a maximum of five and five increments. Any exception, or a false result
        /// from a nested call, returns false at once, and files already copied stay in place.
        /// </summary>
        private bool CloneDirectory(string root, string dest)
        {
            try
            {
                if (!Directory.Exists(dest))
                {
                    Directory.CreateDirectory(dest);
                }

                foreach (var directory in Directory.GetDirectories(root))
                {
                    string dirName = Path.GetFileName(directory);
                    if (!Directory.Exists(Path.Combine(dest, dirName)))
                    {
                        Directory.CreateDirectory(Path.Combine(dest, dirName));
                    }
                    if (!CloneDirectory(directory, Path.Combine(dest, dirName))) return false;
                }

                foreach (var file in Directory.GetFiles(root))
                {
                    File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
                    this.InvokeIfRequired(code => IncProgress());
                }
            }
            catch (Exception ex)
            {
                this.InvokeIfRequired(code => rtbAdd("Exception Cloning Directory " + root + " to " + dest, true));
                this.InvokeIfRequired(code => rtbAdd("Exception: " + ex.Message));
                return false;
            }
            return true;
        }

        string Unix(string path)
        {
            // Turns a stored relative path into a URL path; for example
            // xLab\Version1910\Release\bin.zip becomes xLab/Version1910/Release/bin.zip before it
            // is appended to the server base.
            return path.Replace('\\', '/');
        }

        /// <summary>
        /// Empties m_DlQue one item at a time and returns true only once it is empty. The first
        /// failed download, exception or bad URL returns false and leaves any remaining items in
        /// the queue.
        /// </summary>
        async Task<bool> DownloadUnZipAsync()
        {
            try
            {
                while (true)
                {

                    if (m_DlQue.Count == 0) return true;

                    xUpdateDownload dlItem = m_DlQue.Dequeue();

                    // The update server: setting UpdateServerUrl in V10.Update.exe.config, else the default.
                    string txtUri = (ConfigurationManager.AppSettings["UpdateServerUrl"] ?? "https://www.updates.example/downloads/") + dlItem.ftpPath;
                    Uri urlCheck;
                    // Only an absolute https URL is accepted; any other value throws, and the
                    // outer catch logs the message and returns false.
                    if (!Uri.TryCreate(txtUri, UriKind.Absolute, out urlCheck) || urlCheck.Scheme != Uri.UriSchemeHttps)
                    {
                        throw new Exception(txtUri + " is not a valid Url");
                    }

                    this.InvokeIfRequired(code => rtbAdd("Downloading: " + txtUri + " To " + dlItem.dstPath));
                    try
                    {
                        m_cts = new CancellationTokenSource();
                        ResetProgress(100);
                        // Waits up to the 15-second value given; the callback is marshalled to
                        // IncProgress so the bar and text box are updated from the form.
                        var dlSuccess = await FileDownloader.FileDownloader.StartDownload(
                                                        txtUri,
                                                        dlItem.dstPath,
                                                        m_cts.Token,
                                                        TimeSpan.FromSeconds(15),
                                                        (state, msg, totalFiles, filesExtracted) =>
                                                        {
                                                            this.InvokeIfRequired(code => IncProgress(state, msg, totalFiles, filesExtracted));
                                                        });

                        // A false result stops the whole loop, so later items are not downloaded
                        // and this item is not extracted.
                        if (!dlSuccess)
                        {
                            this.InvokeIfRequired(code => rtbAdd("something went wrong"));
                            return false;
                        }
                        this.InvokeIfRequired(code => rtbAdd("Extracting: " + dlItem.dstPath + " to " + dlItem.UnzipPath));
                        FileExtractor.ExtractFile ef = new FileExtractor.ExtractFile();
                        m_cts = new CancellationTokenSource();
                        ResetProgress(100);
                        // Extraction starts only after a successful download, reading the file
                        // just written at dstPath into UnzipPath.
                        await ef.ExtractAsync(dlItem.dstPath,
                                           dlItem.UnzipPath,
                                           (state, msg, totalFiles, filesExtracted) =>
                                           {
                                               this.InvokeIfRequired(code => IncProgress(state, msg, totalFiles, filesExtracted));
                                           });

                    }
                    catch (Exception ex)
                    {
                        this.InvokeIfRequired(code => rtbAdd("Exception: " + ex.Message));
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                this.InvokeIfRequired(code => rtbAdd("Exception: " + ex.Message));
                return false;
            }
        }

        private void btn_Cancel_Click(object sender, EventArgs e)
        {
            // Ends the process with exit code 0, whether the update succeeded or not.
            Environment.Exit(0);
        }
    }
}
