/*
 * Downloads, unpacks and runs an updater for one product, chosen by the name of the folder above
 * the launch path. The constructor reads the command line. The Shown handler checks for
 * administrator rights, prepares a timestamped log file and works out the product folder. The
 * Start button picks the matching product, builds a download/extract pair, fetches and unpacks the
 * package, then runs xUpdate.exe with the config and log paths and waits for it to finish. All
 * progress goes through rtbAdd, which needs logFile to be set first, so Shown must run before any
 * other method logs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Principal;
using System.IO;
using xUpdate.Framework;

namespace xLauncher
{
    public partial class UpdateLaunch : Form
    {

        /// <summary>
        /// Would collect output text from the updater process; each received line is appended with
        /// no separator between lines.
        /// </summary>
        private StringBuilder sb_Output = new StringBuilder();
        private string UpdateEXE;
        private string updateFolderPath = string.Empty;
        private string updateFolderName = string.Empty;
        private string logPath = string.Empty;
        private string logFileName = string.Empty;
        private string logFile;
        private string configFile;
        private downLoad dl;
        /// <summary>
        /// Folder the launcher treats as its own install location; it defaults to the current
        /// directory and can be replaced by a /path= argument.
        /// </summary>
        private string launchPath;
        private bool interactive = false;
        /// <summary>
        /// Result of the last Start attempt: 0 means no extraction has happened yet, 1 means
        /// extraction succeeded, and -1 means extraction failed. Only -1 stops the updater from
        /// running.
        /// </summary>
        private int gotUpdate = 0;

        #region Set-Up
        public UpdateLaunch(string[] args)
        {
            InitializeComponent();
            launchPath = Environment.CurrentDirectory;

            if (args.Length > 0)
            {
                // This is a substring test, so any first argument that contains /interactive turns
                // on interactive mode, which also skips the administrator check.
                if (args[0].Contains("/interactive"))
                {
                    interactive = true;
                }
                string pathArg = @"/path=";
                // /path= is only read from the second argument, and only when there are exactly
                // two arguments. For example, ["/interactive", "/path=C:\Apps\xLab\bin"] gives
                // launchPath C:\Apps\xLab\bin, but a lone "/path=..." argument is ignored.
                if (args.Length == 2)
                {
                    if (args[1].Contains(pathArg))
                    {
                        launchPath = args[1].Substring(pathArg.Length);
                    }
                }
            }



        }

        private void LaunchForm_Shown(object sender, EventArgs e)
        {
            if (!interactive)
            {
                if (!IsRunAsAdministrator())
                {
                    MessageBox.Show("Update must be run as an Administrator.", "Warning");
                    Application.Exit();
                }
            }

            // The folder must exist before the first rtbAdd call, because File.AppendAllText
            // creates the file but not its directory.
            logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torsalor", "UpdateLog");
            // The timestamp goes down to the second, so two launches within the same second append
            // to the same log file.
            logFileName = "UpdateLog-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
            logFile = Path.Combine(logPath, logFileName);
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
                rtbAdd("Created Folder for LogFile At: " + logPath);

            }

            rtbAdd("Creating Update Log File " + logFile);
            rtbAdd("Launch Path: " + launchPath);
            UpdateEXE = Path.Combine(launchPath, "xUpdate.exe");
            rtbAdd("UpdateEXE: " + UpdateEXE);

            // Both values come from the parent of launchPath. For example, C:\Apps\xLab\bin gives
            // the path C:\Apps\xLab and the name xLab. A trailing separator, as in
            // C:\Apps\xLab\bin\, would give the name bin instead.
            updateFolderPath = Path.GetDirectoryName(launchPath);
            updateFolderName = Path.GetFileName(Path.GetDirectoryName(launchPath));
            rtbAdd("updateFolderPath: " + updateFolderPath);
            rtbAdd("UpdateFolderName: " + updateFolderName);


            
            rtbAdd("Ready to Update " + updateFolderName + "\nClick on Start to begin");
        }


        #endregion

        #region Updater
        private void btn_Start_Click(object sender, EventArgs e)
        {
            
            // The folder name must match one of these product names exactly, including case;
            // anything else is logged and nothing is downloaded.
            switch (updateFolderName)
            {
                case "xLab":
                    // The package is downloaded to redistributables\<folder> and extracted into
                    // its <product>Update subfolder. UpdateEXE is pointed there, replacing the
                    // value set in Shown, and it must match the extract destination built in
                    // downLoad.
                    dl = getUpdate(Path.Combine("xLab", xUpdateConfig.GetVersionPath(ckb_Beta.Checked, "xLab")), "xUpdate.zip", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName), "xLabUpdate");
                    UpdateEXE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName, "xLabUpdate", "xUpdate.exe");
                    break;
                case "xEmr":
                    dl = getUpdate(Path.Combine("xEmr", xUpdateConfig.GetVersionPath(ckb_Beta.Checked, "xEmr")), "xUpdate.zip", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName), "xEmrUpdate");
                    UpdateEXE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName, "xEmrUpdate", "xUpdate.exe");
                    break;
                case "xPortal":
                    dl = getUpdate(Path.Combine("xPortal", xUpdateConfig.GetVersionPath(ckb_Beta.Checked, "xPortal")), "xUpdate.zip", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName), "xPortalUpdate");
                    UpdateEXE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName, "xPortalUpdate", "xUpdate.exe");
                    break;
                case "prineTia":
                    dl = getUpdate(Path.Combine("prineTia", xUpdateConfig.GetVersionPath(ckb_Beta.Checked, "prineTia")), "xUpdate.zip", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName), "prineTiaUpdate");
                    UpdateEXE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName, "prineTiaUpdate", "xUpdate.exe");
                    break;
                case "xDataServer":
                    dl = getUpdate(Path.Combine("xDataServer", xUpdateConfig.GetVersionPath(ckb_Beta.Checked, "xDataServer")), "xUpdate.zip", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName), "xDataServerUpdate");
                    UpdateEXE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName, "xDataServerUpdate", "xUpdate.exe");
                    break;
                case "xEmrCore":
                    dl = getUpdate(Path.Combine("xEmrCore", xUpdateConfig.GetVersionPath(ckb_Beta.Checked, "xEmrCore")), "xUpdate.zip", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName), "xEmrCoreUpdate");
                    UpdateEXE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName, "xEmrCoreUpdate", "xUpdate.exe");
                    break;
                case "xQueryServer":
                    dl = getUpdate(Path.Combine("xQueryServer", xUpdateConfig.GetVersionPath(ckb_Beta.Checked, "xQueryServer")), "xUpdate.zip", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName), "xQueryServerUpdate");
                    UpdateEXE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorsaLor", "redistributables", updateFolderName, "xQueryServerUpdate", "xUpdate.exe");
                    break;
                default:
                    rtbAdd("Invlalid Folder: " + updateFolderName);
                    return;
            }

            
            if (dl == null)
            {
                rtbAdd("Could not create paths for Download");
                return;
            }

            rtbAdd("Downloading latest Updater");
            rtbAdd("  ftp: " + dl.item.ftpPath);
            rtbAdd("  Filename: " + dl.item.fileName);
            rtbAdd("  To: " + dl.item.dstPath);
            rtb_Progress.Refresh();
            WebDownload.Initialize(null);
            WebDownload.DownloadWait(dl.item, false);
            // Extraction runs only when the download reports Complete. If it does not, gotUpdate
            // keeps its earlier value, so the launch below is skipped only when that value is -1.
            if (WebDownload.downloadState == DownloadState.Complete)
            {
                rtbAdd("Download Complete, Extracting " + dl.exItem.fileName);
                if (!xUpdateHelper.Extract(dl.exItem))
                {
                    rtbAdd("Failed to Extract: " + dl.exItem.srcPath + "\"" + dl.exItem.fileName);
                    gotUpdate = -1;
                } else
                {
                    rtbAdd(dl.exItem.fileName + " Extracted");
                    gotUpdate = 1;
                }
            }
            if (gotUpdate < 0)
            {
                return;
            }
            // Config.xml is expected next to whichever xUpdate.exe will be run.
            configFile = Path.Combine(Path.GetDirectoryName(UpdateEXE), "Config.xml");
            rtbAdd("Executing xUpdate.exe. " + UpdateEXE + " with Config= " + configFile + ", logfile= " + logFile);
            // Each path is wrapped in quotes so that paths containing spaces stay single
            // arguments. The updater is given the launcher's own log file.
            string  argsrg = @"/config=" + "\"" + configFile + "\"" + @" /logfile=" + "\"" + logFile + "\"";
            rtb_Progress.Refresh();

            // WaitForExit blocks the UI thread, so the form is hidden until the updater exits and
            // is shown again afterwards.
            this.Hide();

              Process process = new Process();
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.FileName = UpdateEXE;
            process.StartInfo.Arguments = argsrg;
            // The command line is written to the log before the start, so it is recorded even if
            // Start throws.
            File.AppendAllText(logFile, UpdateEXE + Environment.NewLine);
            File.AppendAllText(logFile, argsrg + Environment.NewLine);
            process.Start();

            process.WaitForExit();

            this.Visible = true;

            // Exit codes map as follows: 0 means success and hides Start so the update cannot be
            // run twice, 1 means errors in the log, 2 means nothing to update, and 3 means
            // cancelled. Any other code produces no message.
            switch (process.ExitCode)
            {
                case 0:
                    rtbAdd("*** UPDATE COMPLETE!");
                    btn_Start.Visible = false;
                    break;
                case 1:
                    rtbAdd("Check Update Log " + logFile + " for Errors.");
                    break;
                case 2:
                    rtbAdd("No components to Update on this machine");
                    break;
                case 3:
                    rtbAdd("Update operation was Canceled");
                    break;
                default:
                    break;
            }


        }

  
        
        private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // DataReceivedEventArgs.Data is null at the end of the stream; appending a null string
            // adds nothing.
            sb_Output.Append(e.Data);

        }

        #endregion


        #region change
        private void copyUpdate()
        {
            
            // UpdateLocations.txt is read from the log folder, and each line is a source
            // directory. Only the top-level files of each directory are copied, into the current
            // directory rather than launchPath, and existing files are overwritten.
            string[] updateLocations = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(logFile), "UpdateLocations.txt"));
            foreach (string updateLocation in updateLocations)
            {
                string destinationPath = Environment.CurrentDirectory;
                rtbAdd("Copying Update Files");
                rtbAdd("-> From: " + updateLocation);
                rtbAdd("-> To: " + destinationPath);
                DirectoryInfo sourceDir = new DirectoryInfo(updateLocation);
                FileInfo[] files = sourceDir.GetFiles();
                foreach (FileInfo file in files)
                {
                    // Every file except xLauncher.exe is copied.
                    if (file.Name != "xLauncher.exe")
                    {
                        rtbAdd("    -> " + file.Name);
                        file.CopyTo(Path.Combine(destinationPath, file.Name), true);
                    }
                }
            }
        }

        /// <summary> Checks whether the process runs with administrator rights </summary> 
        private bool IsRunAsAdministrator()
        {
            // Interactive mode always counts as administrator.
            if (interactive)
            {
                return true;
            }

            var wi = WindowsIdentity.GetCurrent();
            var wp = new WindowsPrincipal(wi);

            // The role check uses the current process token, so an administrator account running
            // without elevation under UAC returns false here.
            if (wp.IsInRole(WindowsBuiltInRole.Administrator))
            {
                return true;
            }

            // This box appears in addition to the caller's own warning.
            MessageBox.Show("This application needs administrator privileges to run properly.");

            return false;
        }
        #endregion
        /// <summary>
        /// Append text to our Richtextbox and Logfile
        /// </summary>
        /// <param name="text_"></param>
        private void rtbAdd (string text_)
        {
            // The log file is written before the text box. Both lines get a newline, and scrolling
            // to the caret keeps the latest line visible.
            File.AppendAllText(logFile, text_ + Environment.NewLine);
            rtb_Progress.AppendText(text_ + Environment.NewLine);
            rtb_Progress.ScrollToCaret();
        }

        private downLoad getUpdate(string ftpPath, string filename, string dstpath, string exFolder)
        {
            // The slashes only join the parts in this message; the actual paths are built by
            // downLoad.
            rtbAdd("Downloading from " + ftpPath + "/" + filename + " to " + dstpath + "/" + exFolder);

            downLoad dl = new downLoad(ftpPath, filename, dstpath, exFolder);
            return dl;
        }

        private class downLoad
        {
            public xUpdateDownload item;
            public xUpdateExtract exItem;

            /// <summary>
            /// The same file name links the two items: item downloads ftpPath/filename into
            /// dstpath, and exItem unpacks that file from dstpath into dstpath\exFolder.
            /// </summary>
            public downLoad(string ftpPath, string filename, string dstpath, string exFolder)
            {
                item = new xUpdateDownload { dstPath = dstpath, fileName = filename, ftpPath = ftpPath };
                exItem = new xUpdateExtract { srcPath = dstpath, fileName = filename, dstPath = Path.Combine(dstpath, exFolder) };
            } 
        }

        #region button processes
        
        
        private void btn_Exit_Click(object sender, EventArgs e)
        {
            // Closing the form passed to Application.Run ends the application.
            Close();
        }
        #endregion
    }
}
