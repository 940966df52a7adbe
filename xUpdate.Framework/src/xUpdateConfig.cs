/*
 * Reads an XML update manifest and turns each recognised product element into download, extract
 * and script work items, which go into three shared static lists. Initialize resets the lists and
 * loads the file. For each matching element, xmlProcess builds an xProcess from its update and
 * progs children, queueItems adds those objects to the lists, and the helper is then asked whether
 * each part needs updating. Download and extract items found current stay in the lists with
 * dstPath set to null. Items that need work may first require a running program to be closed, a
 * service to be stopped and the install folder to be copied to a -backup folder. Initialize must
 * run before the lists are read, because it also sets the osVer folder that xmlProcess appends to
 * every remote path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace xUpdate.Framework
{
  /// <summary>
  /// All state is static, so a second Initialize call discards what the first one queued, and every
  /// caller sees the same lists.
  /// </summary>
  public static class xUpdateConfig
  {
    /// <summary>
    /// Initialize calls this with a message each time it finds a target program still running.
    /// Returning true makes it check the process again; returning false makes Initialize stop and
    /// return false.
    /// </summary>
    public delegate bool callBack(String msg_);
    /// <summary>
    /// Each product element adds one updater download and one program download, in document order.
    /// An entry whose dstPath is null was queued but judged not to need updating.
    /// </summary>
    public static List<xUpdateDownload> m_DownloadList;
    /// <summary>
    /// Filled in step with m_DownloadList: the updater extract follows the updater download, and
    /// the program extract follows the program download.
    /// </summary>
    public static List<xUpdateExtract> m_ExtractList;
    /// <summary>
    /// Holds only scripts whose dbType is non-empty, and several branches remove an element's
    /// script again when no update is needed.
    /// </summary>
    public static List<xUpdateScript> m_ScriptList;

    /// <summary>
    /// Set to AnyCPU by Initialize before any element is read; xmlProcess appends it as the last
    /// folder of every ftpPath.
    /// </summary>
    private static String osVer;

    /// <summary>
    /// One instance per product element holds its work items. queueItems stores these same object
    /// references in the static lists, so later changes to them show up in the queued entries.
    /// </summary>
    class xProcess
    {
      /// <summary>
      /// Updater pair and optional script, all read from the element's update child.
      /// </summary>
      public xUpdateDownload updateDownload;
      public xUpdateExtract updateExtract;
      public xUpdateScript updateScript;

      /// <summary>
      /// Program pair, read from the element's progs child.
      /// </summary>
      public xUpdateDownload progDownload;
      public xUpdateExtract progExtract;

      /// <summary>
      /// Starts false and is set to true in the xLab and dataserver cases when the updater package
      /// needs no update.
      /// </summary>
      public Boolean noDownload = false;
    }

    /// <summary>
    /// The server folder, under a product's folder, that holds its latest updater (xUpdate.zip):
    /// Release, or Beta when the launcher asks for the beta; the same for every product.
    /// </summary>
    public static String GetVersionPath(bool beta_, String product_)
    {
      return beta_ ? "Beta" : "Release";
    }

    /// <summary>
    /// Returns true once every element has been handled. Returns false when the callback cancels or
    /// a service stays running, and anything queued up to that point stays in the lists.
    /// </summary>
    public static bool Initialize(String fullFilePath, callBack callBack_)
    {
      // The lists and osVer are reset on every call before the file is read, so a call that fails
      // or returns false leaves only what it queued itself.
      m_DownloadList = new List<xUpdateDownload>();
      m_ExtractList = new List<xUpdateExtract>();
      m_ScriptList = new List<xUpdateScript>();
      osVer = "AnyCPU";

      xUpdateHelper.controlName.rtbAdd("Reading XML File: " + fullFilePath);

      // These two folders feed only the database path update in the prineTia branch. Path.Combine
      // with one argument returns it unchanged, so prodPath is just the common application data
      // folder.
      String progPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
      String prodPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

      try
      {
        // XElement.Load throws on a missing or malformed file, and that exception reaches the
        // outer catch.
        XElement xElement = XElement.Load(fullFilePath);
        // Only the local name is compared, so a namespaced xUpdate root is accepted too.
        if (xElement.Name.LocalName != "xUpdate")
          throw new Exception("Corrupted Config file detected");
        // Descendants walks every element at any depth in document order. Child elements such as
        // update, progs and fileName are visited as well and fall through to default, and a
        // product element nested below the root is still matched.
        foreach (XElement element in xElement.Descendants())
        {
          // A fresh xProcess per element keeps one element's work items from being reused for the
          // next.
          xProcess data = new xProcess();
          switch (element.Name.LocalName)
          {
            case "prineTia":
              // xmlProcess must run first, because the existence check below reads the
              // progExtract.dstPath that it builds.
              xmlProcess(element, data);
              xUpdateHelper.controlName.rtbAdd("Checking if prineTia exists");
              // If the executable is not in the program install folder, nothing is queued and no
              // service is touched for this element.
              if (xUpdateHelper.ApplicationExists(data.progExtract.dstPath, "prineTia.Core.exe"))
              {
                // This case has no running-process check, so its items are queued straight after
                // the existence check.
                queueItems(data);

                xUpdateHelper.controlName.rtbAdd("***Checking if prineTia Update is required***");
                xUpdateHelper.controlName.rtbAdd("   Checking " + data.updateDownload.ftpPath + "\\" + data.updateDownload.fileName + " at " + data.updateDownload.dstPath);

                if (xUpdateHelper.UpdateRequired(data.updateDownload))
                {
                  xUpdateHelper.controlName.rtbAdd("    Update to Updater Required");
                }
                else
                {
                  // queueItems already put these same objects into the lists, so nulling dstPath
                  // changes the queued entries in place rather than removing them.
                  data.updateDownload.dstPath = null;
                  data.updateExtract.dstPath = null;
                  // The script is in m_ScriptList only when dbType is non-empty, which is why the
                  // same test guards its removal.
                  if (!String.IsNullOrEmpty(data.updateScript.dbType))
                    m_ScriptList.Remove(data.updateScript);
                  xUpdateHelper.controlName.rtbAdd("    Update to Updater not Required");
                }

                xUpdateHelper.controlName.rtbAdd("***Checking of prineTia program requires update***");

                // The program part is checked separately from the updater, so either, both or
                // neither may keep their paths.
                if (xUpdateHelper.UpdateRequired(data.progDownload))
                {
                  xUpdateHelper.controlName.rtbAdd("   prineTia Update Required");
                  xUpdateHelper.controlName.rtbAdd("   Stopping prineTia Service " + data.updateScript.serviceName);
                  // Any failure from StopService is replaced by an exception naming the service
                  // description, which the outer catch passes on.
                  try { prineTia.Framework.ServiceInstaller.StopService(data.updateScript.serviceName); }
                  catch { throw new Exception("Cannot Stop the Service " + data.updateScript.serviceDesctiption); }

                  // Even without an exception, the service must report Stopped. Otherwise the
                  // errors are logged in red and Initialize returns false, with this element's
                  // items and those of earlier elements still queued.
                  if (prineTia.Framework.ServiceInstaller.GetServiceStatus(data.updateScript.serviceName) !=
                    prineTia.Framework.ServiceState.Stopped)
                  {
                    xUpdateHelper.controlName.rtbAdd("** ERROR ** Could not stop prineTia service", true);
                    xUpdateHelper.controlName.rtbAdd("   CANNOT UPDATE WITH EXNGINE RUNNING,", true);
                    xUpdateHelper.controlName.rtbAdd("   Close the Updater and manually stop the prineTia Service", true);
                    return false;
                  }
                  xUpdateHelper.controlName.rtbAdd("    prineTia Service Stopped");
                  xUpdateHelper.controlName.rtbAdd("    Updating prineTia Database Paths");
                  try
                  {
                    // Read from the element's direct update child, not through xUpdate. If dbName
                    // or dbPath is missing the value is null and Path.Combine throws, which the
                    // catch below reports. With dbPath App\Data and dbName main.db, dd becomes the
                    // common application data folder plus App\Data\main.db.
                    var dbName = element.Element("update")?.Element("dbName")?.Value;
                    var dbPath = element.Element("update")?.Element("dbPath")?.Value;
                    string dd = Path.Combine(prodPath, dbPath, dbName);

                    // Read from the root document rather than from this element, so it depends on
                    // prineTia being a direct child of the root.
                    var srcPath = xElement.Element("prineTia")?.Element("progs")?.Element("extractPath")?.Value;
                    // exe is the Program Files folder joined with the extractPath and the
                    // executable name. For example, extractPath App\Core gives the Program Files
                    // folder plus App\Core\prineTia.Core.exe.
                    string exe = Path.Combine(progPath, srcPath, "prineTia.Core.exe");

                    // Passes the service name, the executable path, the database file and the
                    // --db-path= prefix.
                    prineTia.Framework.ServiceInstaller.UpdateServiceDbPath(data.updateScript.serviceName, exe, dd, "--db-path=");
                  }
                  catch (Exception x) { throw new Exception(String.Format("Failed to update Service Path for {0}\n{1}", data.updateScript.serviceName, x.Message)); }
                  xUpdateHelper.controlName.rtbAdd("    Backing up prineTia Programs From: " + data.progExtract.dstPath);
                  // Runs only after the service is confirmed stopped. An install folder named App
                  // is copied to App-backup beside it.
                  xUpdateHelper.DirectoryCopy(data.progExtract.dstPath, data.progExtract.dstPath + "-backup", true, true);
                }
                else
                {
                  // Same in-place nulling as for the updater, here applied to the program pair.
                  data.progDownload.dstPath = null;
                  data.progExtract.dstPath = null;
                  // If an earlier Remove already took this script out, List.Remove just returns
                  // false and changes nothing.
                  if (!String.IsNullOrEmpty(data.updateScript.dbType))
                    m_ScriptList.Remove(data.updateScript);
                  xUpdateHelper.controlName.rtbAdd("prineTia Update Not Required");
                }
              }
              break;
            case "xEmr":
              xmlProcess(element, data);

              xUpdateHelper.controlName.rtbAdd("Checking if xEmr exists");
              if (xUpdateHelper.ApplicationExists(data.progExtract.dstPath, "xEmr.exe"))
              {
                xUpdateHelper.controlName.rtbAdd("Verifying that xEmr is not running ->");

                // Loops until the process is gone or the callback returns false. Each true answer
                // re-checks the process list; a false answer returns at once.
                while (xUpdateHelper.IsProcessOpen("xEmr"))
                {
                  if (callBack_("xEmr is currently running.  Please close xEmr."))
                  {
                    continue;
                  }
                  else
                    return false;
                }

                xUpdateHelper.controlName.rtbAdd("***Checking if xEmr Update is required***");
                // Unlike prineTia, queuing happens only after the running-program check, so a
                // cancel leaves nothing queued for this program.
                queueItems(data);

                if (xUpdateHelper.UpdateRequired(data.updateDownload))
                {
                  xUpdateHelper.controlName.rtbAdd("    Update to Updater Required");
                }
                else
                {
                  // Unlike the prineTia case, the script entry stays queued here; it is removed
                  // only if the program also needs no update.
                  data.updateDownload.dstPath = null;
                  data.updateExtract.dstPath = null;
                  xUpdateHelper.controlName.rtbAdd("    Update to Updater not Required");
                }

                xUpdateHelper.controlName.rtbAdd("***Checking of xEmr program requires update***");

                if (xUpdateHelper.UpdateRequired(data.progDownload))
                {
                  xUpdateHelper.controlName.rtbAdd("    xEmr Update Required");
                  // The service step is optional here: an empty serviceName skips the stop and
                  // goes straight to the backup.
                  if (!String.IsNullOrEmpty(data.updateScript.serviceName))
                  {
                    xUpdateHelper.controlName.rtbAdd("    Stopping xEmr Service: " + data.updateScript.serviceName);
                    try { prineTia.Framework.ServiceInstaller.StopService(data.updateScript.serviceName); }
                    catch { throw new Exception("Cannot Stop the Service " + data.updateScript.serviceDesctiption); }

                    if (prineTia.Framework.ServiceInstaller.GetServiceStatus(data.updateScript.serviceName) !=
                      prineTia.Framework.ServiceState.Stopped)
                    {
                      xUpdateHelper.controlName.rtbAdd("** ERROR ** Could not stop prineTia service", true);
                      xUpdateHelper.controlName.rtbAdd("   CANNOT UPDATE WITH EXNGINE RUNNING,", true);
                      xUpdateHelper.controlName.rtbAdd("   Close the Updater and manually stop the xEgine Service", true);
                      return false;
                    }
                    xUpdateHelper.controlName.rtbAdd("    xEmr Service Stopped");
                  }
                  xUpdateHelper.controlName.rtbAdd("    Backing up xEmr Programs");
                  xUpdateHelper.DirectoryCopy(data.progExtract.dstPath, data.progExtract.dstPath + "-backup", true, true);
                }
                else
                {
                  data.progDownload.dstPath = null;
                  data.progExtract.dstPath = null;
                  if (!String.IsNullOrEmpty(data.updateScript.dbType))
                    m_ScriptList.Remove(data.updateScript);
                  xUpdateHelper.controlName.rtbAdd("xEmr Update Not Required");
                }
              }
              break;
            // Follows the same sequence as the xEmr case, including the optional service stop.
            case "xPortal":
              xmlProcess(element, data);
              xUpdateHelper.controlName.rtbAdd("Checking if xPortal exists");
              if (xUpdateHelper.ApplicationExists(data.progExtract.dstPath, "xPortal.exe"))
              {
                xUpdateHelper.controlName.rtbAdd("Verifying that xPortal is not running ->");
                while (xUpdateHelper.IsProcessOpen("xPortal"))
                {
                  if (callBack_("xPortal is currently running.  Please close xPortal."))
                  {
                    continue;
                  }
                  else
                    return false;
                }

                xUpdateHelper.controlName.rtbAdd("***Checking if xPortal Update is required***");
                queueItems(data);

                if (xUpdateHelper.UpdateRequired(data.updateDownload))
                {
                  xUpdateHelper.controlName.rtbAdd("    Update to Updater Required");
                }
                else
                {
                  data.updateDownload.dstPath = null;
                  data.updateExtract.dstPath = null;
                  xUpdateHelper.controlName.rtbAdd("    Update to Updater not Required");
                }

                xUpdateHelper.controlName.rtbAdd("***Checking of xPortal program requires update***");

                if (xUpdateHelper.UpdateRequired(data.progDownload))
                {
                  xUpdateHelper.controlName.rtbAdd("    xPortal Update Required");
                  if (!String.IsNullOrEmpty(data.updateScript.serviceName))
                  {
                    xUpdateHelper.controlName.rtbAdd("    Stopping xPortalDS Service: " + data.updateScript.serviceName);
                    try { prineTia.Framework.ServiceInstaller.StopService(data.updateScript.serviceName); }
                    catch { throw new Exception("Cannot Stop the Service " + data.updateScript.serviceDesctiption); }

                    if (prineTia.Framework.ServiceInstaller.GetServiceStatus(data.updateScript.serviceName) !=
                      prineTia.Framework.ServiceState.Stopped)
                    {
                      xUpdateHelper.controlName.rtbAdd("** ERROR ** Could not stop xPortalDS service", true);
                      xUpdateHelper.controlName.rtbAdd("   CANNOT UPDATE WITH xPortalDS RUNNING,", true);
                      xUpdateHelper.controlName.rtbAdd("   Close the Updater and manually stop the xPortalDS Service", true);
                      return false;
                    }
                    xUpdateHelper.controlName.rtbAdd("    xPortalDS Service Stopped");
                  }
                  xUpdateHelper.controlName.rtbAdd("    Backing up xPortal Programs");
                  xUpdateHelper.DirectoryCopy(data.progExtract.dstPath, data.progExtract.dstPath + "-backup", true, true);
                }
                else
                {
                  data.progDownload.dstPath = null;
                  data.progExtract.dstPath = null;
                  if (!String.IsNullOrEmpty(data.updateScript.dbType))
                    m_ScriptList.Remove(data.updateScript);
                  xUpdateHelper.controlName.rtbAdd("xPortal Update Not Required");
                }
              }
              break;
            // Same as the xEmr case, except that no service is stopped and noDownload is set when
            // the updater is current.
            case "xLab":
              xmlProcess(element, data);
              xUpdateHelper.controlName.rtbAdd("Checking if xLab exists");
              if (xUpdateHelper.ApplicationExists(data.progExtract.dstPath, "xLab.exe"))
              {
                xUpdateHelper.controlName.rtbAdd("Verifying that xLab is not running ->");
                while (xUpdateHelper.IsProcessOpen("xLab"))
                {
                  if (callBack_("xLab is currently running.  Please close xLab."))
                  {
                    continue;
                  }
                  else
                    return false;
                }

                queueItems(data);

                xUpdateHelper.controlName.rtbAdd("***Checking if xLab Update is required***");

                if (xUpdateHelper.UpdateRequired(data.updateDownload))
                {
                  xUpdateHelper.controlName.rtbAdd("    Update to Updater Required");
                }
                else
                {
                  data.updateDownload.dstPath = null;
                  data.updateExtract.dstPath = null;
                  data.noDownload = true;
                  xUpdateHelper.controlName.rtbAdd("    Update to Updater not Required");
                }

                xUpdateHelper.controlName.rtbAdd("***Checking of xLab program requires update***");

                if (xUpdateHelper.UpdateRequired(data.progDownload))
                {
                  xUpdateHelper.controlName.rtbAdd("    xLab Update Required");
                  xUpdateHelper.controlName.rtbAdd("    Backing up xLab Programs");
                  xUpdateHelper.DirectoryCopy(data.progExtract.dstPath, data.progExtract.dstPath + "-backup", true, true);
                }
                else
                {
                  data.progDownload.dstPath = null;
                  data.progExtract.dstPath = null;
                  if (!String.IsNullOrEmpty(data.updateScript.dbType))
                    m_ScriptList.Remove(data.updateScript);
                  xUpdateHelper.controlName.rtbAdd("xLab Update Not Required");
                }
              }
              break;
            // revisions, help and reports have no existence or running-process check, so their
            // items are always queued. Only the program pair is tested, so their updater entries
            // keep their paths.
            case "revisions":
              data = new xProcess();
              xmlProcess(element, data);
              queueItems(data);

              xUpdateHelper.controlName.rtbAdd("***Checking of xLab Revisions requires update***");

              if (xUpdateHelper.UpdateRequired(data.progDownload))
              {
                xUpdateHelper.controlName.rtbAdd("    xLab Revisions Required");
              }
              else
              {
                data.progDownload.dstPath = null;
                data.progExtract.dstPath = null;
                xUpdateHelper.controlName.rtbAdd("xLab Revisions Not Required");
              }
              break;
            case "help":
              data = new xProcess();
              xmlProcess(element, data);
              queueItems(data);

              xUpdateHelper.controlName.rtbAdd("***Checking of xLab Help requires update***");
              if (xUpdateHelper.UpdateRequired(data.progDownload))
              {
                xUpdateHelper.controlName.rtbAdd("    xLab Help Required");
              }
              else
              {
                data.progDownload.dstPath = null;
                data.progExtract.dstPath = null;
                xUpdateHelper.controlName.rtbAdd("xLab Help Not Required");
              }
              break;
            case "reports":
              data = new xProcess();
              xmlProcess(element, data);
              queueItems(data);
              xUpdateHelper.controlName.rtbAdd("***Checking of xLab Reports requires update***");

              if (xUpdateHelper.UpdateRequired(data.progDownload))
              {
                xUpdateHelper.controlName.rtbAdd("    xLab Reports Required");
              }
              else
              {
                data.progDownload.dstPath = null;
                data.progExtract.dstPath = null;
                xUpdateHelper.controlName.rtbAdd("xLab Reports Not Required");
              }
              break;
            // Checks for DataServer.exe like the product cases, but stops the configured service
            // without first testing serviceName.
            case "dataserver":
              data = new xProcess();
              xmlProcess(element, data);
              xUpdateHelper.controlName.rtbAdd("Checking if DataServer exists");
              if (xUpdateHelper.ApplicationExists(data.progExtract.dstPath, "DataServer.exe"))
              {

                xUpdateHelper.controlName.rtbAdd("***Checking if DataServer Update is required***");
                queueItems(data);

                if (xUpdateHelper.UpdateRequired(data.updateDownload))
                {
                  xUpdateHelper.controlName.rtbAdd("    Update to Updater Required");
                }
                else
                {
                  data.updateDownload.dstPath = null;
                  data.updateExtract.dstPath = null;
                  data.noDownload = true;
                  xUpdateHelper.controlName.rtbAdd("    Update to Updater not Required");
                }

                xUpdateHelper.controlName.rtbAdd("***Checking of xDataServer Engine program requires update***");

                if (xUpdateHelper.UpdateRequired(data.progDownload))
                {
                  xUpdateHelper.controlName.rtbAdd("   xDataServer Update Required");
                  xUpdateHelper.controlName.rtbAdd("   Stopping xDataServer Service");
                  try { prineTia.Framework.ServiceInstaller.StopService(data.updateScript.serviceName); }
                  catch { throw new Exception("Cannot Stop the Service " + data.updateScript.serviceDesctiption); }

                  if (prineTia.Framework.ServiceInstaller.GetServiceStatus(data.updateScript.serviceName) !=
                    prineTia.Framework.ServiceState.Stopped)
                  {
                    xUpdateHelper.controlName.rtbAdd("** ERROR ** Could not stop xDataServer service", true);
                    xUpdateHelper.controlName.rtbAdd("   CANNOT UPDATE WITH XDATASERVER RUNNING,", true);
                    xUpdateHelper.controlName.rtbAdd("   Close the Updater and manually stop the xDataServer Service", true);
                    return false;
                  }
                  xUpdateHelper.controlName.rtbAdd("    xDataServer Service Stopped");
                  xUpdateHelper.controlName.rtbAdd("    Backing up xDataServer Programs");
                  xUpdateHelper.DirectoryCopy(data.progExtract.dstPath, data.progExtract.dstPath + "-backup", true, true);
                }
                else
                {
                  data.progDownload.dstPath = null;
                  data.progExtract.dstPath = null;
                  if (!String.IsNullOrEmpty(data.updateScript.dbType))
                    m_ScriptList.Remove(data.updateScript);
                  xUpdateHelper.controlName.rtbAdd("xDataServer Update Not Required");
                }
              }
              break;
            default:
              break;
          }
        }
      }
      catch (Exception x) { throw new Exception(x.Message); }
      // Reached only when every element was handled without a cancel or a failed service stop.
      return true;
    }

    /// <summary>
    /// Adds items in a fixed order: updater download, updater extract, script, program download,
    /// program extract. Every item is logged, but the script is added only when dbType is
    /// non-empty.
    /// </summary>
    private static void queueItems(xProcess processData)
    {
      xUpdateHelper.controlName.rtbAdd("     Queuing " + processData.updateDownload.dstPath + "\\" + processData.updateDownload.fileName);
      m_DownloadList.Add(processData.updateDownload);

      xUpdateHelper.controlName.rtbAdd("     Queuing " + processData.updateExtract.dstPath + "\\" + processData.updateExtract.fileName);
      m_ExtractList.Add(processData.updateExtract);

      xUpdateHelper.controlName.rtbAdd("     Queuing " + processData.updateScript.scriptPath);
      if (!String.IsNullOrEmpty(processData.updateScript.dbType))
        m_ScriptList.Add(processData.updateScript);

      xUpdateHelper.controlName.rtbAdd("     Queuing " + processData.progDownload.dstPath + "\\" + processData.progDownload.fileName);
      m_DownloadList.Add(processData.progDownload);

      xUpdateHelper.controlName.rtbAdd("     Queuing " + processData.progExtract.dstPath + "//" + processData.progExtract.fileName);
      m_ExtractList.Add(processData.progExtract);
    }

    /// <summary>
    /// Reads the whole file and decodes it as ASCII, where bytes above 127 become '?'. Any failure,
    /// including the short-read check, is reported as the file name followed by Not Found.
    /// </summary>
    private static String readxml(String file)
    {
      FileStream fileStream = null;
      BinaryReader binReader = null;
      byte[] data = null;
      try
      {
        fileStream = File.Open(file, FileMode.Open);
        binReader = new BinaryReader(fileStream);
        data = new byte[fileStream.Length];
        if (binReader.Read(data, 0, data.Length) != fileStream.Length)
          throw new Exception("Corrupted key file detected, aborting. (1)");
      }
      catch { throw new Exception(file + " Not Found"); }
      finally
      {
        if (fileStream != null)
          fileStream.Close();
        if (binReader != null)
          binReader.Close();
      }
      return System.Text.Encoding.ASCII.GetString(data);
    }

    /// <summary>
    /// Builds all five work items of data_ from the element's update and progs children through
    /// xUpdate. A missing value comes back as an empty string, and Path.Combine then yields just
    /// the base folder. It reads osVer, so Initialize has to set it first.
    /// </summary>
    private static void xmlProcess(XElement elements_, xProcess data_)
    {
      String progPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
      String prodPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

      // scriptPath is the same folder as prodPath. PostExe joins it with the exe value, so exe
      // App\post.exe gives the common application data folder plus App\post.exe.
      String scriptPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
      // An ftpPath of updates/app becomes updates/app\AnyCPU on Windows. dstPath is the download
      // folder under common application data.
      data_.updateDownload = new xUpdateDownload()
      {
        ftpPath = Path.Combine(xUpdate(elements_, "update", "ftpPath"), osVer),
        fileName = xUpdate(elements_, "update", "fileName"),
        dstPath = Path.Combine(prodPath, xUpdate(elements_, "update", "downloadPath"))
      };
      // srcPath is the same folder as updateDownload.dstPath, so extraction reads from where the
      // download was saved.
      data_.updateExtract = new xUpdateExtract()
      {
        srcPath = Path.Combine(prodPath, xUpdate(elements_, "update", "downloadPath")),
        fileName = xUpdate(elements_, "update", "fileName"),
        dstPath = Path.Combine(prodPath, xUpdate(elements_, "update", "extractPath"))
      };
      // An empty dbType keeps queueItems from adding this script.
      data_.updateScript = new xUpdateScript()
      {
        dbPath = Path.Combine(prodPath, xUpdate(elements_, "update", "dbPath")),
        dbName = xUpdate(elements_, "update", "dbName"),
        scriptPath = Path.Combine(prodPath, xUpdate(elements_, "update", "scriptPath")),
        serviceName = xUpdate(elements_, "update", "serviceName"),
        serviceDesctiption = xUpdate(elements_, "update", "serviceDesc"),
        dbType = xUpdate(elements_, "update", "dbType"),
        PostExe = Path.Combine(scriptPath, xUpdate(elements_, "update", "exe"))
      };

      IEnumerable<XElement> descendant = elements_.Descendants("progs");
      if (descendant == null)
        throw new Exception("Missing <Progs> element from " + elements_.Name);
      // Same shape as the updater pair, but read from the progs child.
      data_.progDownload = new xUpdateDownload()
      {
        ftpPath = Path.Combine(xUpdate(elements_, "progs", "ftpPath"), osVer),
        fileName = xUpdate(elements_, "progs", "fileName"),
        dstPath = Path.Combine(prodPath, xUpdate(elements_, "progs", "downloadPath"))
      };
      // Unlike the updater extract, the program is extracted under Program Files, which is also
      // the folder the existence check and the backup use.
      data_.progExtract = new xUpdateExtract()
      {
        srcPath = Path.Combine(prodPath, xUpdate(elements_, "progs", "downloadPath")),
        fileName = xUpdate(elements_, "progs", "fileName"),
        dstPath = Path.Combine(progPath, xUpdate(elements_, "progs", "extractPath"))
      };
    }

    /// <summary>
    /// Finds the first node_ inside any element named element, both searched at any depth, and
    /// returns its Value, the text of it and all its descendants. Returns an empty string when
    /// either is absent. For example, update and fileName on
    /// &lt;update&gt;&lt;fileName&gt;a.zip&lt;/fileName&gt;&lt;/update&gt; gives a.zip; with two
    /// update elements, the first fileName in document order wins.
    /// </summary>
    private static String xUpdate(XElement elements_, String element, String node_)
    {
      IEnumerable<XElement> elements = elements_.Descendants(element).Select(el => el);
      if (elements.Count() > 0)
      {
        IEnumerable<XElement> nd1 = elements.Descendants(node_).Select(nd => nd);
        if (nd1.Count() > 0)
        {
          XElement ele = nd1.ElementAt(0);
          return ele.Value;
        }
      }
      return string.Empty;
    }
  }
}
