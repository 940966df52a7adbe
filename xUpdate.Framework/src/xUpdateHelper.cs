/*
 * Runs the steps of an update: it compares local file times with server times, unzips packages
 * into target folders, copies folder trees, and applies schema updates to SQLite or MySQL
 * databases by running SQL scripts through batch files. Progress and error messages go through
 * rtbAdd on the static controlName control, so Initialize must set it before any method that logs
 * is called. DirectoryCopy with useUserControl false does not need it. UpdateDatabaseInfo reads
 * the key=value version file, picks the scripts whose names contain the schema version, backs up
 * the database, and then runs each script as a child process, waiting for it to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using System.Xml.Linq;
using System.IO.Compression;
using xdbBackup;
using prineTia.Framework;

namespace xUpdate.Framework
{
    public static class xUpdateHelper
    {
        /// <summary>
        /// Log target shared by every method here. It stays null until Initialize runs, and any
        /// logging call made before that throws a NullReferenceException.
        /// </summary>
        public static xUpdateControl controlName { get; set; }
        public static void Initialize(xUpdateControl name)
        {
            controlName = name; 
        }

        public static string oUrl = "ftp://updates.example";

        #region Error handling

        /// <summary>
        /// Returns false when either part is null or empty. Otherwise it returns whether the folder
        /// and file name, joined, point to an existing file.
        /// </summary>
        public static bool ApplicationExists(string appfolder_, string appExe_)
        {
            if (string.IsNullOrEmpty(appfolder_) || string.IsNullOrEmpty(appExe_))
                return false;
            return System.IO.File.Exists(System.IO.Path.Combine(appfolder_, appExe_));
        }
        #endregion

        /// <summary>
        /// True only when the current Windows identity is in the built-in Administrators role.
        /// Under UAC, a process run by an admin user without elevation is not in that role, so it
        /// gets false.
        /// </summary>
        public static bool IsRunAsAdministrator()
        {
            {
                if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// Process.GetProcessesByName takes the process name without the .exe extension. Any match
        /// at all returns true.
        /// </summary>
        public static bool IsProcessOpen(string name)
        {
            Process[] pname = Process.GetProcessesByName(name);
            if (pname.Length > 0)
                return true;
            else return false;
        }

        /// <summary>
        /// Copies every file in sourceDirName into destDirName, overwriting files that already
        /// exist, and recurses into subfolders when copySubDirs is true, passing useUserControl
        /// down. With useUserControl true, an error is logged and the copy ends at the failing file
        /// without throwing. With false, the message is rethrown as a plain Exception with the same
        /// prefix. A nested level adds its prefix again in each outer level it passes through.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs,bool useUserControl = true)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(sourceDirName);
                DirectoryInfo[] dirs = dir.GetDirectories();
                if (!dir.Exists)
                {
                    throw new DirectoryNotFoundException("Source directory does not exist or could not be found: "
                        + sourceDirName);
                }

                // CreateDirectory also creates any missing parent folders, so CopyTo always has a
                // folder to write into.
                if (!Directory.Exists(destDirName))
                    Directory.CreateDirectory(destDirName);
                // Get the file contents of the directory to copy.
                FileInfo[] files = dir.GetFiles();

                foreach (FileInfo file in files)
                {
                    // Create the path to the new copy of the file.
                    string temppath = Path.Combine(destDirName, file.Name);
                    if(useUserControl) controlName.rtbAdd("Copying: " + temppath);
                    // Copy the file.
                    file.CopyTo(temppath, true);
                }

                // If copySubDirs is true, copy the subdirectories.
                if (copySubDirs)
                {

                    foreach (DirectoryInfo subdir in dirs)
                    {
                        // Create the subdirectory.
                        string temppath = Path.Combine(destDirName, subdir.Name);

                        // Copy the subdirectories.
                        DirectoryCopy(subdir.FullName, temppath, copySubDirs,useUserControl);
                    }
                }


            }
            catch (Exception exp)
            {
                // In logging mode the error is swallowed after it is logged. In the other mode
                // only the message text is carried on, in a plain Exception.
                if (useUserControl) controlName.rtbAdd("File Copy Exception: " + exp.Message,error_: true);
                else throw new Exception("File Copy Exception: " + exp.Message);
                // Returning here skips the " Files Copied:" line, so that line is logged only by a
                // level that finished without an exception.
                return;
            }
            if (useUserControl) controlName.rtbAdd(" Files Copied:");
        }


        /// <summary>
        /// Deletes only the .sql files directly in scriptPath, and does nothing when the folder is
        /// missing. The Where filter keeps only the exact ".sql" extension: the Windows pattern
        /// *.sql also matches longer extensions such as .sqlx, and the comparison is case
        /// sensitive, so .SQL files stay.
        /// </summary>
        public static void DeleteScripts(string scriptPath)
        {
            if (Directory.Exists(scriptPath))
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(scriptPath);
                FileInfo[] files = directoryInfo.GetFiles("*.sql").Where(p => p.Extension == ".sql").ToArray();
                foreach (FileInfo file in files)
                {
                    try
                    {
                        // Resetting the attributes to Normal clears ReadOnly, so File.Delete can
                        // remove read-only files too.
                        file.Attributes = FileAttributes.Normal;
                        File.Delete(file.FullName);
                    }
                    catch (Exception exp)
                    {
                        // A failure on one file is logged, and the loop goes on to the next file.
                        controlName.rtbAdd("Deleting Scripts Exception: " + exp.Message, error_: true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the local copy at dstPath\fileName is older than the server file at
        /// ftpPath\fileName, and false when any of the three fields is null or empty. A missing
        /// local file gets a very early default time from GetLastWriteTime, so it always counts as
        /// needing an update unless the server read fails.
        /// </summary>
        public static bool UpdateRequired(xUpdateDownload collection)
        {
           
            if (!string.IsNullOrEmpty(collection.dstPath) && !string.IsNullOrEmpty(collection.ftpPath) && !string.IsNullOrEmpty(collection.fileName))
            {
                controlName.rtbAdd(string.Format("Getting Last date time for {0}", System.IO.Path.Combine(collection.dstPath, collection.fileName)));
                DateTime digAT = System.IO.File.GetLastWriteTime(System.IO.Path.Combine(collection.dstPath, collection.fileName));
                controlName.rtbAdd(string.Format("Last Date Time of {0} = {1}", System.IO.Path.Combine(collection.dstPath, collection.fileName), digAT.ToString("yyyy-MM-dd HH:mm:ss")));

                // Path.Combine adds a backslash between the two parts unless ftpPath already ends
                // with / or \.
                string eicarUri = System.IO.Path.Combine(collection.ftpPath, collection.fileName);
                controlName.rtbAdd(string.Format("Getting date time from Server {0}", eicarUri));
                DateTime eicarAT = WebDownload.LastModified(eicarUri);
                // A DateTime.MaxValue from WebDownload.LastModified is treated as a failed read.
                // It becomes an exception rather than a false result, so callers must catch it.
                if (eicarAT == DateTime.MaxValue)
                {
                    throw new Exception(String.Format("Unable to read last date/time for: {0}", eicarUri));
                }
                controlName.rtbAdd(string.Format("{0} Date Time = {1}", eicarUri, eicarAT.ToString("yyyy-MM-dd HH:mm:ss")));
                controlName.rtbAdd("Comparing Dates, Existing: " + System.IO.Path.Combine(collection.dstPath, collection.fileName) + 
                                                 " To FTP " + System.IO.Path.Combine(collection.ftpPath, collection.fileName));
                // Example: a local time of 10:00 and a server time of 10:05 on the same day give a
                // negative Compare, so the result is true. An equal or newer local time gives
                // false.
                return System.DateTime.Compare(digAT, eicarAT) < 0;
            }
            return false;
            
        }

        /// <summary>
        /// This will update the scripted version
        /// </summary>
        /// <param name="script_"></param>
        /// <param name="versionName"></param>
        public static void UpdateDatabaseInfo(xUpdateScript script_, string versionName = "version.txt")
        {
            // The service lookup below may replace path. Every other value is read straight from
            // script_.
            string path = script_.dbPath;
            string dbName = script_.dbName;
            string serviceName = script_.serviceName;
            string strPath = script_.scriptPath;
            xParamDictionary oInfo_ = new xParamDictionary();
            string schemaVersion = "-1";
            

            // The type is matched case-insensitively through ToLower. Any type other than sqlite
            // or mysql falls through the switch, and nothing happens.
            switch (script_.dbType.ToLower())
            {
                case "sqlite":
                    controlName.rtbAdd("Checking for db update " + path + "\\" + dbName);
                    // Only SQLite names containing prineTia or xPortal are updated; these are
                    // case-sensitive substring tests, and any other SQLite name is skipped without
                    // a log line. In the prineTia case the installed service is asked for its db
                    // path first, and that path replaces script_.dbPath when it is non-empty.
                    if (dbName.Contains("prineTia"))
                    {
                        controlName.rtbAdd("Getting Path from Service for: " + serviceName);
                        prineTia.Framework.APService apServ = prineTia.Framework.ServiceInstaller.ServiceInfo(serviceName);
                        if (!string.IsNullOrEmpty(apServ.dbpath))
                        {
                            controlName.rtbAdd("Updating path to " + apServ.dbpath);
                            path = apServ.dbpath;
                        }


                        updateSQLite(dbName, path, script_, versionName);

                    }
                    else if (dbName.Contains("xPortal"))
                    {
                        updateSQLite(dbName, path, script_, versionName);
                    }
                    break;
                case "mysql":
                    // Get Executable path
                    controlName.rtbAdd("    Verifying MySQL Service is on this machine");
                    // The MySQL branch stops, with a log line, when the named service is not
                    // installed, so nothing is backed up or run.
                    if (!prineTia.Framework.ServiceInstaller.ServiceIsInstalled(script_.serviceName))
                    {
                        controlName.rtbAdd("    MySQL Service is NOT on this machine");
                        return;
                    }
                    else
                    {
                        
                        controlName.rtbAdd(string.Format("    Building Connection String for:{0} {1}", script_.dbPath,script_.dbName));
                        if(script_.dbType.ToLower() == "mysql")
                        {
                            // The XML file is at dbPath\dbName. getInfo returns null on any load
                            // or parse failure, so a null here covers a missing file as well as a
                            // bad one.
                            dbMySQLInfo info = getInfo(Path.Combine(script_.dbPath, script_.dbName));
                            // MySQL Installation check

                            if (info == null)
                            {
                                controlName.rtbAdd("    Unable to locate MySQL Database at:",true);
                                controlName.rtbAdd("    Path: " + script_.dbPath);
                                controlName.rtbAdd("    xml : " + script_.dbName);

                            }
                            else
                            {

                                // Get exePath from running service
                                controlName.rtbAdd("Getting exe Path from Service for: " + serviceName);
                                // The executable folder comes from the installed service, not from
                                // the XML. RunMySqlScript later adds MySQL.exe to this folder.
                                prineTia.Framework.APService apServ = prineTia.Framework.ServiceInstaller.ServiceInfo(script_.serviceName);
                                info.exePath = apServ.exepath;

                                // An empty executable path is logged as the service being absent,
                                // and nothing further runs for this database.
                                if (string.IsNullOrEmpty(info.exePath))
                                {
                                    controlName.rtbAdd("    MySQL Service is NOT on this machine: " + script_.serviceName,true);
                                }
                                else
                                {

                                    controlName.rtbAdd("MySQL Executable Path = " + info.exePath);

                                    controlName.rtbAdd("    Checking version.txt for: " + script_.dbName);
                                  // strPath = file path to version.txt and sql Scripts
                                  if (File.Exists(System.IO.Path.Combine(strPath, versionName)))
                                    {
                                        // The file is parsed with the same rules as
                                        // CreateInfoData: blank lines and lines starting with ;
                                        // are skipped, and each value is cut at its first ;.
                                        string[] lines = File.ReadAllLines(System.IO.Path.Combine(strPath, versionName));
                                        foreach (string line in lines)
                                        {
                                            if (line.Trim() == string.Empty)
                                                continue;
                                            if (line.Substring(0, 1) == ";")
                                                continue;
                                            string[] pairs = line.Split('=');
                                            if (pairs.Length < 2)
                                                continue;
                                            int pos = pairs[1].IndexOf(';');
                                            if (pos != -1)
                                            {
                                                pairs[1] = pairs[1].Substring(0, pos);
                                            }
                                            oInfo_.Add(pairs[0].Trim(), pairs[1].Trim());
                                        }
                                        // A missing schema_version key gives -1 and ends the
                                        // update before any backup is taken.
                                        schemaVersion = oInfo_.ParamString("schema_version", "-1");
                                        if (schemaVersion == "-1")
                                        {
                                            controlName.rtbAdd("    No changes to DataBase Required");
                                            return;
                                        }

                                        controlName.rtbAdd("Preparing to backup DataBase");
                                        
                                        // Backups go under the common application data folder, in
                                        // the xLabUpdate\xLab subfolder.
                                        string backupPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                    "xLabUpdate","xLab");


                                        // ShowDialog blocks until the backup dialog closes. A
                                        // non-null exitCondition afterwards means the backup
                                        // failed, and that stops the update before any script
                                        // runs.
                                        var db = new dbBackup(info.connection, backupPath, compress_: false, showProgress: false);
                                        db.ShowDialog();
                                        if (db.exitCondition != null)
                                        {
                                            controlName.rtbAdd("** ERROR ** Backup of Database Failed: " + db.exitCondition);
                                            return;
                                        }
                                        controlName.rtbAdd("    Backup of Database Complete");

                                    }
                                    else
                                    {
                                        controlName.rtbAdd("    Missing Version.txt",true);
                                        return;

                                    }

                                       // schema_version is read as version|description, and only
                                       // the part before | selects scripts. Example: "3.2|Add
                                       // tables" goes ahead with 3.2, while "3.2" alone splits
                                       // into one item, and the method returns after only a debug
                                       // message.
                                       var list = oInfo_.ParamString("schema_version", "0").Split('|');
                                       if (list.Length < 2)
                                       {
                                            Debug.WriteLine("ERROR DETECTED");
                                            return;
                                       }
                                        string mySqlCommands = System.IO.Path.Combine(script_.scriptPath, "MySQLUpdate.Bat");
                                        try
                                        {

                                            // look for version script to Run
                                            var files = Directory.GetFiles(script_.scriptPath, "*.sql", SearchOption.TopDirectoryOnly).ToList();
                                            // Contains is a plain substring test, so version 3.2
                                            // matches both Update_3.2.sql and Update_3.2a.sql.
                                            // Matches run in the order Directory.GetFiles returns,
                                            // which is not guaranteed to be sorted.
                                            var found = files.FindAll(s => Path.GetFileName(s).Contains(list[0]));
                                            foreach (var item in found)
                                            {

                                                controlName.rtbAdd("    Running Update Script: " + Path.GetFileName(item));
                                                RunMySqlScript(item, info, script_); 
                                                controlName.rtbAdd("    Update Script " + Path.GetFileName(item) + " Complete");
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            // An exception from one script ends the loop, so the
                                            // scripts after it do not run.
                                            controlName.rtbAdd("   EXCEPTION: " + ex.Message, true);
                                        }


                                    
                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds a key/value dictionary from scriptPath\versionName, and returns an empty one when
        /// the file is missing. Blank lines and lines starting with ; are skipped, as are lines
        /// without =. The value is the text between the first and second =, cut at its first ; and
        /// trimmed. Example: "schema_version = 4.1|New columns ; note" gives key schema_version
        /// with value "4.1|New columns".
        /// </summary>
        private static xParamDictionary CreateInfoData(string scriptPath, string versionName) 
        {
            xParamDictionary xChanges = new xParamDictionary();
            if (File.Exists(System.IO.Path.Combine(scriptPath, versionName)))
            {
                string[] lines = File.ReadAllLines(System.IO.Path.Combine(scriptPath, versionName));
                foreach (string line in lines)
                {
                    if (line.Trim() == string.Empty)
                        continue;
                    if (line.Substring(0, 1) == ";")
                        continue;
                    string[] pairs = line.Split('=');
                    if (pairs.Length < 2)
                        continue;
                    int pos = pairs[1].IndexOf(';');
                    if (pos != -1)
                    {
                        pairs[1] = pairs[1].Substring(0, pos);
                    }
                    xChanges.Add(pairs[0].Trim(), pairs[1].Trim());
                }
            }
            return xChanges;
        }

        /// <summary>
        /// Reads schema_version from the version file, then opens the SQLite database through the
        /// shared ConfigDb instance. When the version stored there differs, it copies the database
        /// file to a timestamped backup folder and runs the matching scripts. After that, every key
        /// from the version file is written back to the database, whether or not any scripts ran.
        /// </summary>
        private static void updateSQLite(string dbName, string dbPath, xUpdateScript script_, string versionName)
        {
            controlName.rtbAdd("    Checking version.txt for: " + dbName);
            xParamDictionary xChanges = new xParamDictionary();
            string version = "-1";
            string scriptPath = script_.scriptPath;

            xChanges = CreateInfoData(scriptPath, versionName);

            // Without schema_version the database is not opened, and nothing is written to it.
            if (xChanges.ParamString("schema_version", "-1") == "-1")
            {
                controlName.rtbAdd($"    {versionName} Has no schema_version");
                return;
            }

            // Only the part before | is the version. For example, "4.1|New columns" gives 4.1.
            version = xChanges.ParamString("schema_version", "0").Split('|')[0];
            // Any ConfigDb instance already open is closed before this database's path is opened.
            if (ConfigDb.isInitialized)
                ConfigDb.CloseInstance();
            ConfigDb.OpenInstance(Path.Combine(dbPath, dbName));

            // back up when the stored version differs
            bool backItup = false;
            // do not backitup if the same version

            if (ConfigDb.Instance.Info.ParamString("schema_version", "0.0") != version)
            {
                controlName.rtbAdd(string.Format("Backing Up {0}\\{1}",dbPath,dbName));
                // The scripts below run whether or not this copy succeeds, because BackupdbDB
                // reports a failure only through the log and its return value.
                BackupdbDB(dbPath, dbName);
                backItup = true;
            }

            if (backItup)
            {
                controlName.rtbAdd("    Running Update Scripts for: " + dbName + " at " + dbPath);
                // RunScripts takes the script folder and the full database path, and runs every
                // .sql file whose name contains version.
                RunScripts(scriptPath, Path.Combine(dbPath, dbName), version);
            }

            // PostExe runs even when the versions matched and no scripts ran. The version is its
            // only argument.
            if (!string.IsNullOrEmpty(script_.PostExe))
                RunMySqlPostProcess(script_.PostExe, version);


            // Each value is split on |. The first part is stored as the value and the second part
            // as the description, so schema_version=4.1|New columns stores value 4.1 with
            // description "New columns".
            foreach (string name in xChanges.Keys)
            {
                string[] def = xChanges[name].Split('|');
                xInfo pair = new xInfo(){name = name, value = def[0], description = def.Length > 1 ? def[1] : string.Empty};
                ConfigDb.Instance.InsertOrReplaceInfoParam(pair);
                controlName.rtbAdd("    Updated " + name + " to " + xChanges[name]);
                Debug.WriteLine($"Updated {pair.name} to {pair.description}");
            }
        }

        /// <summary>
        /// Takes the first db element at any depth in the XML file and builds a connection string
        /// in the order server, user, database, port, password, for example
        /// "server=h;user=u;database=d;port=3306;password=p". A missing child element throws on
        /// .Value, and that is caught, so the result is null. A file with no db element returns an
        /// object whose fields are all null.
        /// </summary>
        private static dbMySQLInfo getInfo(string xmlFile)
        {
            try
            {
                // Read Xml file
                dbMySQLInfo infoData = new dbMySQLInfo();
                XElement recordElements = XElement.Load(xmlFile);
                if (recordElements != null)
                {
                    // Descendants finds db elements at any depth, and the break after the first
                    // one leaves any others unread.
                    IEnumerable<XElement> items = recordElements.Descendants("db");    //get desendants of inputs
                    foreach (var item in items)
                    {
                        // MySQL settings
                        buildConnStr(infoData, item.Element("url").Value.ToString(), "server");
                        buildConnStr(infoData, item.Element("user").Value.ToString(), "user");
                        buildConnStr(infoData, item.Element("database").Value.ToString(), "database");
                        buildConnStr(infoData, item.Element("port").Value.ToString(), "port");
                        buildConnStr(infoData, item.Element("password").Value.ToString(), "password");
                        // keep the values in case of need for runtime
                        infoData.url = item.Element("url").Value.ToString();
                        infoData.user = item.Element("user").Value.ToString();
                        infoData.database = item.Element("database").Value.ToString();
                        infoData.port = item.Element("port").Value.ToString();
                        infoData.password = item.Element("password").Value.ToString();

                        break;
                    }

                }
                return infoData;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Appends node=value to info.connection with a ; separator. When connection is null or
        /// empty, the string starts with this pair, so a fresh object gets no leading ;.
        /// </summary>
        private static void buildConnStr(dbMySQLInfo info,string value,string node)
        {
            if (string.IsNullOrEmpty(info.connection))
            {
                info.connection = node + "=" + value;
                return;
            }
            info.connection += ";" + node + "=" + value;
        }

        /// <summary>
        /// Runs one SQL script against a SQLite database through update.bat in sqlpath. The batch
        /// file gets Sqlite3.exe from the same folder, the database path and the script path as
        /// quoted arguments. Errors are logged, not thrown.
        /// </summary>
        public static void RunScript(string sqlpath, string dbFullPath, string scriptFullPath)
        {
            string updateApp = Path.Combine(sqlpath, "update.bat");
            string application = Path.Combine(sqlpath, "Sqlite3.exe");
            try
            {
                controlName.rtbAdd("    Running Update Script: " + Path.GetFileName(scriptFullPath));
                LaunchCommandLineApp(updateApp, application, dbFullPath, scriptFullPath);
                controlName.rtbAdd("    Update Script "+Path.GetFileName(scriptFullPath)+" Complete");
            }
            catch (Exception ex)
            {
                controlName.rtbAdd("   EXCEPTION: " + ex.Message,true);
            }

        }

        /// <summary>
        /// Starts exe with the version as its argument and waits for it. It then logs by exit code:
        /// 0 is success, 1 is no update required and 2 is failure, while any other code logs
        /// nothing. A failure to start, such as a missing file, is logged as an error.
        /// </summary>
        public static void RunMySqlPostProcess(string exe,string version)
        {
            try
            {
                Process process = new Process
                {
                    StartInfo =
                {
                    CreateNoWindow = true,
                    FileName = exe,
                    Arguments = version
                }
                };
                process.Start();
                process.WaitForExit();
                switch (process.ExitCode)
                {
                    case 0:
                        controlName.rtbAdd($"*** {exe} Completed with no errors");
                        break;
                    case 1:
                        controlName.rtbAdd($"*** {exe} Completed, no Update required");
                        break;
                    case 2:
                        controlName.rtbAdd($"*** {exe} Failed, Check Error Log");
                        break;
                }
            }
            catch (Exception ee)
            {
                string exp = ee.Message;
                controlName.rtbAdd($"*** {exe} Failed: " + exp, true);
            }
        }

        /// <summary>
        /// Runs each .sql file directly in sqlpath whose name contains version against dbFullPath,
        /// one at a time, waiting for each process to exit. The first exception is logged and stops
        /// the remaining scripts.
        /// </summary>
        public static void RunScripts(string sqlpath, string dbFullPath,string version)
        {
            string updateApp = Path.Combine(sqlpath, "update.bat");
            string application = Path.Combine(sqlpath, "Sqlite3.exe");
            try
            {
                // look for version script to Run
               List<string> results = Directory.GetFiles(sqlpath, "*.sql", SearchOption.TopDirectoryOnly).ToList();
                var found = results.FindAll(s => Path.GetFileName(s).Contains(version));
                foreach(var item in found)
                {
                    controlName.rtbAdd("    Running Update Script: " + Path.GetFileName(item));
                     LaunchCommandLineApp(updateApp, application, dbFullPath, item);
                     controlName.rtbAdd("    Update Script " + Path.GetFileName(item) + " Complete");
                }

            }
            catch (Exception ex)
            {
                controlName.rtbAdd("   EXCEPTION: " + ex.Message,true);
            }
        }

        /// <summary>
        /// Unzips srcPath\fileName into dstPath, creating the folder if needed. Folder-only entries
        /// are skipped. An entry that would land outside dstPath, or that fails to extract, is
        /// logged and marks the result false, and the loop carries on. An unreadable archive also
        /// gives false, and the archive is closed in finally in every case.
        /// </summary>
        public static bool Extract(xUpdateExtract item_)
        {
            ZipStorer zip = null;
            bool status = true;
            try
            {
                if (!Directory.Exists(item_.dstPath))
                    Directory.CreateDirectory(item_.dstPath);

                zip = ZipStorer.Open(System.IO.Path.Combine(item_.srcPath, item_.fileName), FileAccess.Read);
                List<ZipStorer.ZipFileEntry> dir = zip.ReadCentralDir();
                foreach (ZipStorer.ZipFileEntry entry in dir)
                {
                    // Use only actual file, not folder only entries
                    if (Path.GetFileName(entry.FilenameInZip) != String.Empty)
                    {
                        string strPath = Path.Combine(item_.dstPath, entry.FilenameInZip);
                        // Example: with dstPath C:\App, the entry "../x.dll" resolves to C:\x.dll,
                        // which fails IsInsideFolder, so the entry is skipped.
                        if (!IsInsideFolder(item_.dstPath, strPath))
                        {
                            controlName.rtbAdd("** ERROR **: Skipping entry outside of " + item_.dstPath + ": " + entry.FilenameInZip, true);
                            status = false;
                            continue;
                        }
                         // A false result from ExtractFile does not stop the loop. It only makes
                         // the whole call return false.
                         bool fOkay = zip.ExtractFile(entry, strPath);
                         if (!fOkay)
                         {
                             controlName.rtbAdd("** ERROR **: Unable to extract: " + entry.FilenameInZip, true);
                             status = false;
                         }
                    }
                }
            }
            catch (InvalidDataException)
            {
                // An InvalidDataException raised while opening or reading the archive is reported
                // as an unreadable zip file.
                controlName.rtbAdd("** ERROR **: Invalid or not supported Zip file: " + System.IO.Path.Combine(item_.srcPath, item_.fileName),true);
                status = false;
            }
            catch (Exception exp)
            {
                string srcFullName = $"*** ERROR ** While Extracting File: {item_.fileName} From: {item_.srcPath} to {item_.dstPath}";
                controlName.rtbAdd(string.Format("{0}\n{1}", srcFullName, exp.Message),true);
                
                status = false;
            }
            finally
            {
                if (zip != null)
                    zip.Close();
            }
            return status;
        }
        
        /// <summary>
        /// Works like the other Extract, with Item1 as the source folder, Item2 as the zip file
        /// name and Item3 as the destination. Here a false result from ExtractFile leaves the
        /// result unchanged, and no message is logged with the error flag.
        /// </summary>
        public static bool Extract(Tuple<string, string, string> item_)
        {
            ZipStorer zip = null;
            bool status = true;
            try
            {
                if (!Directory.Exists(item_.Item3))
                    Directory.CreateDirectory(item_.Item3);

                zip = ZipStorer.Open(System.IO.Path.Combine(item_.Item1, item_.Item2),FileAccess.Read);
                List<ZipStorer.ZipFileEntry> dir = zip.ReadCentralDir();
                foreach (ZipStorer.ZipFileEntry entry in dir)
                {
                    // Use only actual file, not folder only entries
                    if (Path.GetFileName(entry.FilenameInZip) != String.Empty)
                    {
                        string strPath = Path.Combine(item_.Item3, entry.FilenameInZip);
                        if (!IsInsideFolder(item_.Item3, strPath))
                        {
                            controlName.rtbAdd("** ERROR * Skipping entry outside of " + item_.Item3 + ": " + entry.FilenameInZip);
                            status = false;
                            continue;
                        }
                        bool fOkay = zip.ExtractFile(entry, strPath);
                    }
                }
            }
            catch (InvalidDataException)
            {
                controlName.rtbAdd("** ERROR **: Invalid or not supported Zip file: " + System.IO.Path.Combine(item_.Item1, item_.Item2));
                status = false;
            }
            catch (Exception exp)
            {
                controlName.rtbAdd("** ERROR * while processing source file: " + exp.Message + " " + System.IO.Path.Combine(item_.Item1, item_.Item2));

                status = false;
            }
            finally
            {
                if (zip != null)
                    zip.Close();
            }
            return status;
        }


        /// <summary>
        /// Resolves both paths with GetFullPath, so .. segments are applied, then checks for a
        /// case-insensitive prefix. The trailing separator keeps a sibling folder from passing:
        /// C:\App becomes "C:\App\", and "C:\AppOld\a.txt" does not start with that.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs updateApp_ with three quoted arguments: the application, the database, and the
        /// script path with its backslashes turned into forward slashes. It then blocks until the
        /// process exits. The exit code is not read, so callers log completion once the process
        /// ends.
        /// </summary>
        private static void LaunchCommandLineApp(string updateApp_, string application_, string db_, string sqlScript)
        {
            sqlScript = sqlScript.Replace('\\', '/');
            string appna_ppp = "\"" + application_ + "\" \"" + db_ + "\" \"" + sqlScript + "\"";
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                CreateNoWindow = false,
                UseShellExecute = false,
                FileName = updateApp_,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = appna_ppp
            };
            Process process = Process.Start(processStartInfo);

            process.WaitForExit();
        }

        /// <summary>
        /// Runs mySQLUpdate.bat from the script folder with these arguments: the quoted MySQL.exe
        /// path, the port, the user, the password and the quoted script path. A second copy of the
        /// arguments, with **** in place of the password, is the one that gets logged.
        /// </summary>
        private static void RunMySqlScript(string sqlFile,dbMySQLInfo info,xUpdateScript script_)
        {
            string output = string.Empty;  // To read the output
            List<string> lOutput = new List<string>();
            string srcFullFile = "\""+sqlFile+ "\"";
            string xTargs = string.Format("\"{0}\" {1} {2} {3} {4}", System.IO.Path.Combine(info.exePath, "MySQL.exe"), info.port, info.user, info.password, srcFullFile);
            string xTargsLog = string.Format("\"{0}\" {1} {2} {3} {4}", System.IO.Path.Combine(info.exePath, "MySQL.exe"), info.port, info.user, "****", srcFullFile);
            Process proc = new Process();
            string mySqlCommands = System.IO.Path.Combine(script_.scriptPath, "mySQLUpdate.bat");
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.Arguments = xTargs;
            proc.StartInfo.FileName = mySqlCommands;
           controlName.rtbAdd("    Running: " + mySqlCommands);
            controlName.rtbAdd("    Arguments: " + xTargsLog);

            proc.Start();
            // Stderr is read asynchronously while stdout is read to the end, so the child cannot
            // block on a full pipe while the other stream is being drained.
            var errTask = proc.StandardError.ReadToEndAsync();
            output += proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            output += errTask.Result;
            // Removing carriage returns means that splitting on \n gives clean lines from CRLF
            // output.
            output = output.Replace("\r", "");
            lOutput = output.Split('\n').ToList();
           // Distinct keeps the first occurrence of each line, so a message repeated in the output
           // is logged once, in order of first appearance.
           lOutput=lOutput.Distinct().ToList();
            foreach (string line in lOutput)
            {
                if (string.IsNullOrEmpty(line.Trim()))
                    continue;
                controlName.rtbAdd("    " + line);

            }
        }

        /// <summary>
        /// Copies the database file into a new Backup-yyyyMMdd-HHmmss folder next to it, named from
        /// the local time to the second. Two backups in the same second share a folder, and the
        /// later copy overwrites the earlier one. Any failure is logged and returns false.
        /// </summary>
        private static bool BackupdbDB(string dbSourcePath, string dbName)
        {
            controlName.rtbAdd("  Backing Up " + dbName + " Database");

            string sourceDB = System.IO.Path.Combine(dbSourcePath, dbName);
            string destDir = Path.Combine(dbSourcePath, "Backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            try
            {
                string temppath = System.IO.Path.Combine(destDir, dbName);

                if (!Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);

                System.IO.File.Copy(sourceDB, temppath, true);

            }
            catch (Exception exp)
            {
                controlName.rtbAdd("**Error backing up "+sourceDB + Environment.NewLine+ exp.Message,error_: true);
                return false;
            }

            return true;
        }

    }
}
