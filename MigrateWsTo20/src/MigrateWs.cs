/*
 * Runs a two-step migration form. The Confirm handler checks that the server address and port are
 * filled in, then opens a TCP connection to them before it shows Next. The Next handler then works
 * in a fixed order: disk-space check, stopping the engine service, replacing the data and program
 * backups, writing the client settings file, cloning each queued folder over its target and
 * copying one SQL script. The path fields set when the form is shown and the m_CopyApps queue are
 * the state both handlers share. A failed step returns at once, so every later step is left
 * undone.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using ManagerTextStyle;
using System.IO;
using LoggingAndProgress;
using xLab.Enums;
using DirectoryClone;
using System.Net.Sockets;
using xWidgets;
using System.Threading.Tasks;
using Extensions;
using System.Xml.Linq;
using prineTia.Framework;
namespace MigrateWsTo20
{
    public partial class MigrateWs : Form
    {
        #region Files and File Paths
        //---File Paths---
        //ProgramData
        string m_ProgramDataPath = string.Empty;
        string m_ProgramFilesPath = string.Empty;
        string m_XlabProgramPath = string.Empty;
        string m_TorsaLorProgramPath = string.Empty;
        string m_xLabXlm = string.Empty;
        string m_xQueryServerXmlPath = string.Empty;
        string m_xQueryClientXmlPath = string.Empty;
        string m_xDataServerXmlPath = string.Empty;
        string m_xLabXmlPath = string.Empty;
        string m_LogFile = string.Empty;
        /// <summary>
        /// Both backup folders sit under the common application data folder. btn_Next_Click deletes
        /// each one before cloning into it, so only the latest run's copy is kept.
        /// </summary>
        string m_ProgramDataBackup = string.Empty;
        string m_ProgramFilesBackup = string.Empty;
        string m_MySqlExe = string.Empty;
        string m_MigrationScript = string.Empty;
        string m_Redistributables = string.Empty;
        string m_DbRootCn = string.Empty;
        string m_MachineName = string.Empty;

        #endregion
        #region LogProg
        /// <summary>
        /// Shared logger. It only gets its progress controls and log file in Form1_Shown, so
        /// nothing should log through it before that handler has run.
        /// </summary>
        LogProg m_LogP = new LogProg();
        #endregion

        //CopyApp Stuff
        public class xCopyApps
        {
            /// <summary>
            /// Folder to clone from. The copy loop in btn_Next_Click passes it to
            /// CloneDirectory.CloneDirAsync with DestPath as the target.
            /// </summary>
            public string SourcePath { get; set; }
            public string DestPath { get; set; }
        }
        private class XmlNames
        {
            public const string QueryServer = "QueryServer";
            /// <summary>
            /// CreateXml handles only QueryClient. Any other name makes it log "Invalid Type" and
            /// report an error.
            /// </summary>
            public const string QueryClient = "QueryClient";
            public const string DateServer = "DataServer";
            public const string Xlab = "xLab";
        }
        /// <summary>
        /// Queue of folder clones run near the end of btn_Next_Click, in insertion order: the
        /// engine entry first when that service is installed, then the program, help and report
        /// entries. btn_Next is disabled at the start of its handler and never re-enabled here, so
        /// the queue is filled once per run.
        /// </summary>
        readonly List<xCopyApps> m_CopyApps = new List<xCopyApps>();
        //Xml Port Number Stuff
        string m_QsPortNumber = "10010";
        /// <summary>
        /// These two fields are what CreateXml writes into the client settings file: the URL and port
        /// that verifIP_PortAsync reached when Confirm was clicked.
        /// </summary>
        string m_QsUrl = Environment.MachineName;
        /// <summary>
        /// Holds the text styles, such as Error and Default, passed along with log lines. It is
        /// created over the progress box in Form1_Shown.
        /// </summary>
        private TextStyleManager tsm;
        public MigrateWs()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Sets up logging, the layout and every path field when the form is first shown. The click
        /// handlers read these fields, which stay empty until this runs.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            m_MachineName = Environment.MachineName;

            tsm = new TextStyleManager(rtb_Progress);
            #region assigning LogProgs Parameters 
            //Assigning all of the LogPog Parameters
            m_LogP.rtb_Progress = rtb_Progress;
            m_LogP.Pb = Pb_Download;
            //Log File Name and Dir
            m_ProgramDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor");
            m_LogP.m_LogFilePath = Path.Combine(m_ProgramDataPath, "MigrateLog");
            m_LogP.createLogFile("Migrate");
            m_LogP.rtbAdd("Working Dir: " + Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),false);
            #endregion

            #region Initial Setup
            // Places the group box and progress box explicitly. The progress box and bar stay
            // hidden until Next is clicked.
            gb_Migration.Location = new System.Drawing.Point(12, 12);
            gb_Migration.Size = new System.Drawing.Size(1018, 157);
            btn_Next.Visible = false;//This hides the next button after first clicking
            btn_Done.Visible = false;
            btn_Cancel.Visible = true;
            btn_ConfirmationNext.Visible = true;
            rtb_Progress.Location = new System.Drawing.Point(12, 175);//Not sure why this doesn't work when I combinde with the Location line above
            rtb_Progress.Size = new System.Drawing.Size(1018, 465);
            rtb_Progress.Visible = false;
            Pb_Download.Visible = false;
            #endregion

            #region Set File Paths
            #region Xpress Reporting Path
            //If you are using xLibrary to refernce any of the Xpress Reporting Applications you'll want the below
            m_Redistributables = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "Version20");
            #endregion
            //---File Paths Assignment---
            //ProgramData
            m_xLabXlm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "xLab", "xLab.xml");
            // The data paths below hang off the common application data folder, while the program
            // paths use a fixed C: Program Files folder. m_Redistributables, set above, is the
            // source root for every new file that btn_Next_Click copies in.
            m_xQueryServerXmlPath = Path.Combine(m_ProgramDataPath, "xQueryServer");
            m_xQueryClientXmlPath = Path.Combine(m_ProgramDataPath, "xQueryClient");
            m_xDataServerXmlPath = Path.Combine(m_ProgramDataPath, "xDataServer");
            m_xLabXmlPath = Path.Combine(m_ProgramDataPath, XmlNames.Xlab);
            //Program Files
            m_ProgramFilesPath = Path.Combine(@"C:\", "Program Files");
            m_TorsaLorProgramPath = Path.Combine(m_ProgramFilesPath, "TorsaLor");
            m_XlabProgramPath = Path.Combine(m_TorsaLorProgramPath, "xLab");
            //Backup TorsaLor Directories
            m_ProgramDataBackup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "xLabDataBackup");
            m_ProgramFilesBackup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "xLabProgramBackup");
            var m_ExePath = Application.ExecutablePath;

            #endregion
        }
        /// <summary>
        /// First step. Old error marks are cleared and a non-blank URL and port are required. The
        /// button is disabled while the connection is tried. On success it stays disabled and Next
        /// appears. On failure both fields get the same message and the button is enabled again.
        /// </summary>
        private async void btn_ConfirmationNext_Click(object sender, EventArgs e)
        {
            bool hasErrors = false;
            foreach (var ctl in gb_Migration.Controls)
            {
                // The exact type is compared, so only controls whose runtime type is TextBox or
                // numericTextBox are cleared. An empty string removes the ErrorProvider mark.
                if (ctl.GetType() == typeof(TextBox)) { err.SetError((TextBox)ctl, ""); }
                if (ctl.GetType() == typeof(numericTextBox)) { err.SetError((numericTextBox)ctl, ""); }
            }

            if (String.IsNullOrWhiteSpace(tb_Url.Text))
            {
                err.SetError(tb_Url, "You must provide the QueryServer location");
                hasErrors = true;
            }
            if (String.IsNullOrWhiteSpace(ntb_DbPort.Text))
            {
                err.SetError(ntb_DbPort, "You must provide the QueryServer Port");
                hasErrors = true;
            }
            // Both checks run before this return, so a blank URL and a blank port show both marks
            // at once and no connection is tried.
            if(hasErrors)
                return;

            btn_ConfirmationNext.Enabled = false;

            // The URL goes in as typed, so it may be a host name or an IP address. The port value
            // is cast to Int32.
            if (!await verifIP_PortAsync(tb_Url.Text, (Int32)ntb_DbPort.Value))
            {
                const string errMsg = "\r\nEither:\r\n" +
                                      "     The QueryServer URL is incorrect or\r\n" +
                                      "     The QueryServer Port is incorrect or\r\n" +
                                      "     The QueryServer is not running on the Server";
                err.SetError(tb_Url, errMsg);
                err.SetError(ntb_DbPort, errMsg);
                btn_ConfirmationNext.Enabled = true;
                return;
            }

            btn_Next.Visible = true;
        }
        /// <summary>
        /// Second step, run once. Each stage depends on the one before it, and any failure returns
        /// without restoring anything, leaving Done hidden.
        /// </summary>
        private async void btn_Next_Click(object sender, EventArgs e)
        {
            btn_Next.Enabled = false;
            Pb_Download.Visible = true;
            rtb_Progress.Visible = true;

            // The folder sizes are measured on a worker task. A false result stops everything
            // before the service is touched or any file is deleted.
            if (!await CalculateDiskSpaceRequirements())
            {
                this.InvokeIfRequired(code =>
                {
                    m_LogP.rtbAdd("Insufficient free disk space to perform the Migration", tsm.Error);
                });
                return;
            }

            //Make sure prineTia Service isn't running
            m_LogP.rtbAdd("Stopping prineTia Service if it is installed", false);

            // The service is stopped before its program folder is backed up and overwritten. Only
            // an installed service gets an engine entry in the copy queue.
            if (ServiceInstaller.ServiceIsInstalled("prineTia"))
            {
                ServiceInstaller.StopService("prineTia");

                var SourcePath = Path.Combine(m_Redistributables, "prineTia", "prineTia");
                var DestPath = Path.Combine(m_TorsaLorProgramPath, "prineTia", "bin");
                m_CopyApps.Add(new xCopyApps { SourcePath = SourcePath, DestPath = DestPath });
            }

            //Copy All of the TorsaLor Data Folder to a Backup Location
            this.InvokeIfRequired(code =>
            {
                m_LogP.rtbAdd("Removing Data Directory to " + m_ProgramDataBackup, false);
            });
            // Deleting an existing backup first means the clone writes into a fresh folder, so the
            // backup holds no files from an earlier run.
            if (Directory.Exists(m_ProgramDataBackup))
                Directory.Delete(m_ProgramDataBackup, true);

            this.InvokeIfRequired(code =>
            {
                m_LogP.rtbAdd("Copying the TorsaLor Data Directory to " + m_ProgramDataBackup, false);
            });

            // stateChanged receives the clone's progress. A false result stops the migration
            // before the program folder is backed up.
            if (!await CloneDirectory.CloneDirAsync(m_ProgramDataPath, m_ProgramDataBackup, stateChanged))
            {
                tsm.rtbAdd(rtb_Progress, "Failed Copying the TorsaLor Data Directory to " + m_ProgramDataBackup, tsm.Error, true);
                return;
            }

            //Copy All of The TorsaLor Directory Flder to an Backup Locatin
            Pb_Download.Visible = true;
            btn_ConfirmationNext.Enabled = false;
            this.InvokeIfRequired(code =>
            {
                m_LogP.rtbAdd("Removing Data Directory to " + m_ProgramFilesBackup, false);
            });
            if (Directory.Exists(m_ProgramFilesBackup))
                Directory.Delete(m_ProgramFilesBackup, true);

            this.InvokeIfRequired(code =>
            {
                m_LogP.rtbAdd("Copying the TorsaLor Program Directory to " + m_ProgramFilesBackup, tsm.Default);
            });
            if (!await CloneDirectory.CloneDirAsync(Path.Combine(m_ProgramFilesPath, "TorsaLor"), m_ProgramFilesBackup, stateChanged))
            {
                this.InvokeIfRequired(code =>
                {
                    m_LogP.rtbAdd("Failed Copying the TorsaLor Program Directory to " + m_ProgramFilesBackup, tsm.Error);
                });
                return;
            }

            // CreateXml returns true only on error. An existing client settings file returns false
            // and is left as it is, so the migration goes on.
            if (CreateXml(XmlNames.QueryClient))
                return;

            // These entries are queued only after both backups and the settings file have
            // succeeded. Each source folder name is repeated twice under m_Redistributables, e.g.
            // Reports\Reports is cloned into the data folder's ReportCache.
            m_CopyApps.Add(new xCopyApps { SourcePath = Path.Combine(m_Redistributables, "xLab", "xLab"), DestPath = Path.Combine(m_TorsaLorProgramPath, "xLab", "bin") });
            m_CopyApps.Add(new xCopyApps { SourcePath = Path.Combine(m_Redistributables, "xLabHelp", "xLabHelp"), DestPath = Path.Combine(m_ProgramDataPath, "Help") });
            m_CopyApps.Add(new xCopyApps { SourcePath = Path.Combine(m_Redistributables, "Reports", "Reports"), DestPath = Path.Combine(m_ProgramDataPath, "ReportCache") });

            //Clone all of the Copy Paths
            foreach (var CopyApp in m_CopyApps)
            {
                // Clones run one at a time in queue order. The first false result returns, so
                // later entries, the SQL script and the Done button are all skipped.
                if (!await CloneDirectory.CloneDirAsync(CopyApp.SourcePath, CopyApp.DestPath, stateChanged))
                {
                    return;
                }
            }
            //Copy the Wp Default SQL Scripts
            var SourceDir = Path.Combine(m_Redistributables, "DbMigrationScripts", "DbMigrationScripts", "migrations", "v20.0.0", "Create", "WpClientDefault.sql");

            var destDir = Path.Combine(m_ProgramDataPath, "xPortalWeb", "WpClientDefault.sql");

            this.InvokeIfRequired(code =>
            {
                m_LogP.rtbAdd("Updating Wp Default Script",false);
            });
            // File.Copy needs the target folder to exist, so it is created first. The true
            // argument lets the copy overwrite an existing script.
            if (!Directory.Exists(Path.GetDirectoryName(destDir)))
                Directory.CreateDirectory(Path.GetDirectoryName(destDir));

            File.Copy(SourceDir, destDir, true);

            btn_Done.Visible = true;
        }
        /// <summary>
        /// Progress callback for CloneDirAsync. Loading resets the progress with v1 cast to int,
        /// and Running advances it by one step. Other states, msg and v2 are ignored. Each update
        /// goes through InvokeIfRequired, like the log lines in btn_Next_Click.
        /// </summary>
        private void stateChanged(State state, string msg, Int64 v1, Int64 v2)
        {
            switch (state)
            {
                case State.Loading:
                    this.InvokeIfRequired(code =>
                    {
                        m_LogP.ResetProgress((int)v1);
                    });
                    break;
                case State.Running:
                    this.InvokeIfRequired(code =>
                    {
                        m_LogP.IncProgress();
                    });
                    break;
            }
        }
        /// <summary>
        /// Returns false when drive C lacks room for copies of the data and program folders plus a
        /// margin.
        /// </summary>
        private async Task<bool> CalculateDiskSpaceRequirements()
        {
            return await Task.Run(() =>
            {
                var ProgramDataDirSize = DirSize(new DirectoryInfo(m_ProgramDataPath));
                var ProgramFilesDirSize = DirSize(new DirectoryInfo(Path.Combine(m_ProgramFilesPath, "TorsaLor")));

                DriveInfo[] allDrives = DriveInfo.GetDrives();

                long AvailableFreeSpace = 0;

                foreach (DriveInfo d in allDrives)
                {
                    if (d.IsReady == true)
                    {
                        // Only the drive of the backup folders is read (C:\ on Windows, / under
                        // Mono). If it is not ready, AvailableFreeSpace stays 0 and the method
                        // returns false.
                        if (d.Name == Path.GetPathRoot(m_ProgramDataBackup))
                        {
                            AvailableFreeSpace = d.AvailableFreeSpace;
                            var TotalSize = d.TotalSize;
                        }
                    }
                }

                // The margin is 1,024,000,000 bytes. For example, 2,000,000,000 bytes of data and
                // 500,000,000 of program need 3,524,000,000 free, so 3,000,000,000 free gives
                // false. A total exactly equal to the free space passes.
                return (ProgramDataDirSize + ProgramFilesDirSize + 1024L * 1000L * 1000L) > AvailableFreeSpace ? false : true;
            });
        }
        /// <summary>
        /// Writes the client settings file for the QueryClient type only. It returns true on error
        /// (another type, or any exception such as a failed save) and false when the file was
        /// written or already existed.
        /// </summary>
        private bool CreateXml(string xmlType)
        {
            var m_XmlPath = string.Empty;
            var hasErrors = false;
            try
            {
                if (xmlType == XmlNames.QueryClient)
                {
                    m_XmlPath = Path.Combine(m_xQueryClientXmlPath, "xQueryClient.xml");
                    m_LogP.rtbAdd("Checking if " + m_XmlPath + " exists", false);
                    if (File.Exists(m_XmlPath))
                    {
                        m_LogP.rtbAdd("xQueryClient.xml already exists.", false);
                        return false;
                    }
                    else
                    {
                        m_LogP.rtbAdd("Creating xQueryclient.xml", false);
                        // Builds the xQueryClient root with a qs element holding qsip and qsport,
                        // taken from m_QsUrl and m_QsPortNumber.
                        var doc = new XElement("xQueryClient", new XElement("qs", new XElement("qsip", m_QsUrl), new XElement("qsport", m_QsPortNumber)));
                        var xdoc = new XDocument(doc);
                        m_LogP.rtbAdd(string.Format("Saving xml file {0}{1} to {2}", xdoc, Environment.NewLine, m_XmlPath), false);

                        // XDocument.Save does not create missing folders, so the folder is made
                        // first.
                        if (!Directory.Exists(m_xQueryClientXmlPath))
                        {
                            m_LogP.rtbAdd("Creating " + m_xQueryClientXmlPath + " Directory", false);
                            Directory.CreateDirectory(m_xQueryClientXmlPath);
                        }
                        xdoc.Save(m_XmlPath);
                    }
                }
                else
                {
                    m_LogP.rtbAdd("Invalid Type", true);
                    hasErrors = true;
                }
            }
            catch (Exception e)
            {
                // The exception is logged by its message only and reported through the return
                // value, so no exception reaches the caller.
                m_LogP.rtbAdd("EXCEPTION: \n" + e.Message, true);
                hasErrors = true;
            }
            return hasErrors;
        }
        /// <summary>
        /// Recursively adds up file lengths in bytes under d, including every nested folder, and an
        /// empty folder gives 0. Exceptions from GetFiles or GetDirectories, such as a missing
        /// folder, are not caught and surface through the await in CalculateDiskSpaceRequirements.
        /// </summary>
        public static long DirSize(DirectoryInfo d)
        {
            Int64 Size = 0;
            // Add file sizes.
            FileInfo[] fis = d.GetFiles();
            foreach (FileInfo fi in fis)
            {
                Size += fi.Length;
            }
            // Add subdirectory sizes.
            DirectoryInfo[] dis = d.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                Size += DirSize(di);
            }
            return (Size);
        }
        /// <summary>
        /// Returns true only when a TCP connection to the host and port completes, and it closes
        /// that connection at once. A null host or a socket error, such as a refused connection,
        /// gives false. Other exception types are not caught here.
        /// </summary>
        private async Task<bool> verifIP_PortAsync(string IP, int port)
        {
            bool portIsOpen = false;
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    await client.ConnectAsync(IP, port);
                    portIsOpen = client.Connected;
                    // The client settings file gets the address that answered.
                    m_QsUrl = IP;
                    m_QsPortNumber = port.ToString();
                    client.Close();
                }
                catch (ArgumentNullException)
                {
                    return false;
                }
                catch (SocketException)
                {

                    return false;
                }
            }

            return portIsOpen;
        }

        /// <summary>
        /// Appears only after the last copy succeeds, and it exits the application.
        /// </summary>
        private void btn_Done_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }
    }
}
