/*
 * Reads and updates the SQLite install database xInstall.db, which sits in the directory of a
 * given path, and holds the row types mapped to its imodules, iparam, imap and connector tables.
 * InstallDb fixes the database path once in its constructor, checks that the file exists and
 * caches the connector rows. Each query method then opens its own short-lived connection, runs one
 * statement and closes it again. WebHelper posts form-encoded commands to a registration server to
 * read and write remaining counts keyed by eTypeKeys, and can download a new copy of the database
 * over the same path InstallDb reads. quaritoModuleCollection groups one module's data with its
 * editor widgets and has a shallow Clone that the editor form works on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using SQLite;

namespace prineTia.Framework
{
    /// <summary>
    /// class for opening Install database
    /// </summary>
    public class InstallDb : ConfigDbBase<InstallDb>
    {
        #region private declarations
        /// <summary>
        /// Full path of the database file, built once in the constructor from DbDir and DbName and
        /// used by every connection this class opens.
        /// </summary>
        string m_idbPath;
        /// <summary>
        /// Connector rows read once at construction. Later changes to the file, including a fresh
        /// download, show up here only when a new InstallDb is created.
        /// </summary>
        List<xConnector> _installConnectors;
        #endregion
        #region public properties

        /// <summary>
        /// Directory part of the path given to the constructor; WebHelper.downloadxInstall combines
        /// it with DbName to write over the same file.
        /// </summary>
        public string DbDir { get; private set; }
        public string DbName { get; private set; }

        public List<xConnector> installConnectors
        {
            get { return _installConnectors; }
        }
        #endregion
        #region public constructors
        /// <summary>
        /// path_ is treated as a file path: only its directory is kept and the file name is always
        /// xInstall.db, so dir\app.exe gives dir\xInstall.db. Throws if that file is missing, so no
        /// instance is created without a database file present at that moment.
        /// </summary>
        public InstallDb(string path_)
        {

            DbName = "xInstall.db";
            DbDir = System.IO.Path.GetDirectoryName(path_);
            m_idbPath = System.IO.Path.Combine(DbDir, DbName);
            if (!System.IO.File.Exists(m_idbPath))
            {
                throw new Exception("Cannot locate Install DB");
            }
            // Runs last because it needs m_idbPath; any SQLite error here escapes the constructor.
            _installConnectors = ReadInstallConnectors();
        }
        #endregion

        #region database 
        /// <summary>
        /// Creates the imodules table first if it does not exist yet, then inserts the row and
        /// returns the row count sqlite-net reports for the insert.
        /// </summary>
        public int InsertModule(iModules module_)
        {
            using (var conn = new SQLiteConnection(m_idbPath, true))
            {
                conn.CreateTable<iModules>();
                return conn.Insert(module_);
            }
        }

        public void UpdateModule(iModules module_)
        {
            using (var conn = new SQLiteConnection(m_idbPath, true))
            {
                // module_root is both the WHERE key and one of the written columns, so a root
                // cannot be renamed here. It rewrites the other four columns of every row with
                // that root and changes nothing if no row matches. ui_image_name, ui_display_name
                // and description are left untouched.
                conn.Execute(@"Update imodules
                             set module_pn = ?,
                                module_root = ?,
                                module_type = ?,
                                image_name = ?,
                                module_descr = ?
                                where module_root = ?",
                            module_.module_pn,
                            module_.module_root,
                            module_.module_type,
                            module_.image_name,
                            module_.module_descr,
                            module_.module_root);
            }
        }

        private List<xConnector> ReadInstallConnectors()
        {
            using (var conn = new SQLiteConnection(m_idbPath, true))
            {
                // Query maps result columns to xConnector properties by name; columns with no
                // matching property are ignored.
                List<xConnector> connectors = conn.Query<xConnector>("Select * From connectors");
                return connectors;
            }
        }

        /// <summary>
        /// read all iModules that are routable
        /// </summary>
        /// <returns></returns>
        public List<iModules> ReadRoutableiModules()
        {
            using (var conn = new SQLiteConnection(m_idbPath, true))
            {
                // The left join plus the not-null filter keeps only modules with at least one
                // iparam row carrying a non-null value. DISTINCT collapses the repeats a module
                // with several such rows would otherwise produce. module_descr is not selected, so
                // it stays null on these results.
                List<iModules> mods = conn.Query<iModules>(@"select distinct 
                        m1.module_pn, 
                        m1.module_root,
                        m1.module_type,
                        m1.image_name,
                        m1.module_descr,
                        m1.ui_image_name,
                        m1.ui_display_name, 
                        m1.description 
                        from imodules as m1
                        left join iparam as p1 on p1.module_root = m1.module_root
                        where p1.[value] is not null");
                return mods;
            }
        }
        /// <summary>
        /// read all iModules
        /// </summary>
        /// <returns></returns>
        public List<iModules> ReadAlliModules()
        {
            using (var conn = new SQLiteConnection(m_idbPath, true))
            {
                // Returns an empty list, not null, when the table has no rows.
                List<iModules> mods = conn.Query<iModules>("Select * From imodules");
                return mods;
            }
        }

        /// <summary>
        /// Read all Iinstruments from install Db
        /// </summary>
        /// <returns></returns>
        public List<iModules> ReadInstruments()
        {
            using (var conn = new SQLiteConnection(m_idbPath, true))
            {
                // Matches module_type exactly against 'Instrument' (SQLite '=' is case-sensitive
                // by default) and sorts by module_root.
                List<iModules> m = conn.Query<iModules>(@"Select * From
                        imodules as m1
                        Where m1.module_type = 'Instrument' Order By m1.module_root");

                return m;
            }
        }

        /// <summary>
        /// read hosts from install db
        /// </summary>
        /// <returns></returns>
        public List<iModules> ReadHosts()
        {
            using (var conn = new SQLiteConnection(m_idbPath, true))
            {
                // Type names here and in ReadDevices are compared exactly; a module whose type is
                // in neither list is returned by neither method.
                List<iModules> m = conn.Query<iModules>(@"Select * From
                    imodules as m1
                    Where m1.module_type IN('HostResults','HostOrders','HostBilling','HostADT','OutBoundOrders','InBoundResults','ReportPortal')");
                return m;
            }
        }

        /// <summary>
        /// Read devices from install db
        /// </summary>
        /// <returns></returns>
        public List<iModules> ReadDevices()
        {
            using (var conn = new SQLiteConnection(m_idbPath, true))
            {
                List<iModules> m = conn.Query<iModules>(@"Select * from
                    imodules as m1
                    where m1.module_type IN('GraphicsPrinter','LabelPrinter','Fax','Tunnel','DataServer','xPortalServer','WebPortalClient')");
                return m;
            }
        }

        public List<iMap> ReadMap(string module_root_)
        {
            using (var conn = new SQLiteConnection(m_idbPath, true))
            {
                // The '?' placeholder binds module_root_ as a value; an unknown root yields an
                // empty list.
                List<iMap> map = conn.Query<iMap>(@"Select * from
                    imap as m1
                    where m1.module_root = ?", module_root_);
                return map;
            }
        }

        /// <summary>
        /// Builds a parameter dictionary for one module from its iparam rows. The index of
        /// value_type in quaritoParams.valuetypes is cast to eParamValueTypes, so that array's
        /// order must match the enum's: a value_type found at index 2 becomes enum value 2.
        /// </summary>
        public quaritoParamDictionary ReadiParams(string module_root_)
        {
            quaritoParamDictionary quaritoParams = new quaritoParamDictionary();
            using (var conn = new SQLiteConnection(m_idbPath, true))
            {
                // sqlite-net translates this LINQ query to SQL and runs it when the foreach below
                // enumerates it, while the connection is still open.
                var ip = from m1 in conn.Table<iParam>()
                         where m1.module_root == module_root_
                         select m1;
                foreach (var rec in ip)
                {
                    quaritoParam param = new quaritoParam();
                    int ii = Array.IndexOf(quaritoParams.valuetypes, rec.value_type);
                    if (ii == -1)
                    {
                    }
                    else
                    {
                        param.valuetype = (eParamValueTypes)ii;

                        // For choice and boolean types the stored value lists the options
                        // separated by '|', so 'Low|Medium|High' becomes three choices. rec.value
                        // must not be null for these types.
                        if (param.valuetype == eParamValueTypes.mChoice || param.valuetype == eParamValueTypes.sChoice ||
                            param.valuetype == eParamValueTypes.tBool)
                        {
                            param.choices = rec.value.Split('|');
                        }
                        else
                        {
                            // Other types get one empty-string choice rather than a null array.
                            param.choices = new string[] { string.Empty };
                        }
                        // Keyed by parameter name; param carries only its type and choices, not
                        // the stored value or description.
                        quaritoParams.Add(rec.name, param);
                    }
                }
                return quaritoParams;
            }
        }

        /// <summary>
        /// Returns the module_root of the first row SQLite returns for image_; with several matches
        /// the row order decides which one is used, and with none the result is an empty string.
        /// </summary>
        public string GetRootName(string image_)
        {
            string rootName = String.Empty;
            //first get root name based on image name
            using (var conn = new SQLiteConnection(m_idbPath, true))
            {
                List<iModules> module = conn.Query<iModules>(@"Select * From
                        imodules as m1
                        Where m1.image_name = ?", image_);
                if (module.Count != 0)
                    rootName = module[0].module_root;
                return rootName;
            }

        }
        #endregion
    }
    #region entities  
    /// <summary>
    /// list of internal connector types
    /// </summary>
    public class eInternalConnectorTypes
    {
        /// <summary>
        /// The editor's switch statements compare these strings with a connector's internal_type
        /// and with the module_subtype parameter, so they must equal the stored text exactly.
        /// </summary>
        public const string eClientSerial = "ClientSerial";
        public const string eClientSocket = "ClientSocket";
        public const string eServerSocket = "ServerSocket";
        public const string eServerFileIO = "ServerFileIO";
        public const string eClientFileIO = "ClientFileIO";
        public const string ePrintRaw = "PrintRaw";
        public const string eClientSftp = "ClientSftp";
        public const string eClientRest = "ClientRest";
        public const string eGraphicPrint = "GraphicPrint";
        public const string eFax = "Fax";
    }

    /// <summary>
    /// Native xConnectors as created in xIntall database
    /// </summary>
    [Table("connector")]
    public class xConnector
    {
        public string internal_type { get; set; }
        public string module_subtype { get; set; }
        public string image_name { get; set; }

    }

    /// <summary>
    /// Represents a native xModule as created in xInstall db
    /// </summary>
    [Table("imodules")]
    public class iModules
    {
        public string module_pn { get; set; }
        public string module_root { get; set; }
        public string module_type { get; set; }
        public string image_name { get; set; }
        public string description { get; set; }
        public string ui_image_name { get; set; }
        public string ui_display_name { get; set; }

        //additional fields used by installer
        public string module_descr { get; set; }    //desr seen by user in control panel

    }

    [Table("iparam")]
    public class iParam
    {
        public string module_root { get; set; }
        public string name { get; set; }
        public string value_type { get; set; }
        public string value { get; set; }
        public string description { get; set; }
    }

    [Table("imap")]
    public class iMap
    {
        public string module_root { get; set; }
        public string map_type { get; set; }
        public string src_code { get; set; }
        public string dst_code { get; set; }
        public string dst_description { get; set; }
        public string dst_units { get; set; }
        public int dest_dp { get; set; }
    }

    public class quaritoModuleCollection
    {
        /// <summary>
        /// Copies each property by assignment, so reference members such as module_param, connector
        /// and the widgets are shared with the original rather than duplicated. The editor form
        /// relies on connectorWidget starting out equal to the original's, so that it does not
        /// dispose the original's widget.
        /// </summary>
        public quaritoModuleCollection Clone()
        {
            var ret = new quaritoModuleCollection();
            ret.module = this.module;
            ret.module_param = this.module_param;
            ret.quarito_param = this.quarito_param;
            ret.connector = this.connector;
            ret.quaritoWidget = this.quaritoWidget;
            ret.instWidget = this.instWidget;
            ret.module_connector = this.module_connector;
            ret.connector_param = this.connector_param;
            ret.connectorWidget = this.connectorWidget;
            ret.hostOutWidget = this.hostOutWidget;
            ret.hostInWidget = this.hostInWidget;
            ret.status = this.status;
            ret.root_name = this.root_name;
            return ret;
        }
        public xModule module { get; set; }

        public xParamDictionary module_param { get; set; }
        public quaritoParamDictionary quarito_param { get; set; }

        public xConnector connector { get; set; }
        public xQuaritoParamWidget quaritoWidget { get; set; }
        public xInstrumentParamsWidget instWidget { get; set; }

        public xModule module_connector { get; set; }
        public xParamDictionary connector_param { get; set; }
        /// <summary>
        /// Typed as Object because it holds whichever connector widget class matches the connector
        /// type; the editor switches on its runtime type name.
        /// </summary>
        public Object connectorWidget { get; set; }
        public eoModuleStatus status { get; set; }
        public xHostOutBoundParamsWidget hostOutWidget { get; set; }
        public xHostInBoundParamsWidget hostInWidget { get; set; }

        public string root_name { get; set; }
    }

    public class InstallDevice
    {
        public int instruments;
        public int hostOrders;
        public int hostResults;
        public int hostCharges;
        public int hostADT;

    }

    // keys to use to get remaining counts from the registration server
    // choice of key is based on string compare, not column index

    public class eTypeKeys
    {
        /// <summary>
        /// WebHelper.keys lists these in this order, and that order fixes which field of a server
        /// reply each count is read from.
        /// </summary>
        public const string kInst = "Instruments";
        public const string kOrders = "HostOrders";
        public const string kResults = "HostResults";
        public const string kCharges = "HostBilling";
        public const string kADT = "HostADT";
        public const string kPainManagement = "PainManagement";
    }
    #endregion

    public class WebHelper
    {
        /// <summary>
        /// Null when the parameterless constructor is used; only downloadxInstall reads it.
        /// </summary>
        private InstallDb idb;

        private const string oDUrl = "https://www.contoso.example/downloads/xInstall.db";
        private const string oUrl = "https://contoso.example/reg/prineTia.php";
        /// <summary>
        /// keys[i] is parsed from field i + 1 of the getRemaining reply, because field 0 carries
        /// the status.
        /// </summary>
        static string[] keys = { eTypeKeys.kInst, eTypeKeys.kOrders, eTypeKeys.kResults, eTypeKeys.kCharges, eTypeKeys.kADT, eTypeKeys.kPainManagement };

        public WebHelper(InstallDb idb_)
        {
            idb = idb_;
        }

        public WebHelper()
        {
        }

        /// <summary>
        /// Posts Cmd=get with the serial and expects a '^'-separated reply whose first field starts
        /// with '0' on success, followed by one integer per key. For example '0^5^2^2^1^0^3' gives
        /// Instruments 5, HostOrders 2, HostResults 2, HostBilling 1, HostADT 0 and PainManagement
        /// 3.
        /// </summary>
        public Dictionary<string, int> getRemaining(string SN)
        {
            string sParams = String.Format("Cmd=get&serial={0}", SN);
            Dictionary<string, int> remaining = new Dictionary<string, int>();

            string result = HttpPost(oUrl, sParams);
            if (result == null) throw new Exception("Failed to connect with Contoso Server");
            String[] resArray = result.Split('^');             // passed back as delimited
            if (resArray.Length == 0) throw new Exception("Malformed result received from registration server.");
            // A first field that does not start with '0' is used as the error text of the thrown
            // exception.
            if (resArray[0][0] != '0') throw new Exception(resArray[0]);

            // A reply with fewer than seven fields throws IndexOutOfRangeException and a
            // non-numeric count throws FormatException; extra fields are ignored.
            for (int i = 0; i < keys.Length; i++)
                remaining.Add(keys[i], Convert.ToInt32(resArray[i + 1]));

            return remaining;
        }



        /// <summary>
        /// Test and return whether there is connection to WWW.GOOGLE.COM
        /// </summary>
        /// <returns>Boolean is connected or not</returns>
        public bool isConnected()
        {
            try
            {
                // Resolves a public host name through DNS; any exception, such as having no
                // network, makes the result false.
                System.Net.IPAddress[] addresslist = System.Net.Dns.GetHostAddresses("www.google.com");
                if (addresslist[0].ToString().Length > 6)
                    return true;
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Http request used by update methods
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public string HttpPost(string uri, string parameters)
        {
            // parameters: name1=value1&name2=value2	
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(parameters);
            // Returns the trimmed response body, or null when writing the request or reading the
            // response raises WebException; other exceptions propagate. The parameters are encoded
            // as ASCII, so characters outside that range are sent as '?'. ContentLength is set
            // before the stream is opened because HttpWebRequest does not allow it to change
            // afterwards.
            System.Net.WebRequest req = System.Net.WebRequest.Create(uri);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = bytes.Length;

            System.IO.Stream os = null;
            string resultStr;
            try
            {
                os = req.GetRequestStream();
                os.Write(bytes, 0, bytes.Length);  // Push it out there
                os.Close();
            }
            catch (System.Net.WebException)
            {
                if (os != null)
                    os.Close();
                return null;
            }
            finally
            {
                if (os != null)
                    os.Close();
            }

            try
            {
                // HttpWebRequest also throws WebException for HTTP error statuses such as 404 or
                // 500, so those cases return null as well.
                System.Net.WebResponse resp = req.GetResponse();
                if (resp == null)
                    return null;

                System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream());
                resultStr = sr.ReadToEnd().Trim();
            }
            catch (System.Net.WebException)
            {
                // likely that the URL is WRONG (BAD) or the Internet is inaccessible !
                return null;
            }
            return resultStr;
        }

        /// <summary>
        /// Posts Cmd=set with the serial and name=value pairs read from remaining, which needs an
        /// entry for each key the loop reads or KeyNotFoundException is thrown. The reply is
        /// checked as in getRemaining, and nothing is returned on success.
        /// </summary>
        public void setRemaining(string SN, Dictionary<string, int> remaining)
        {
            string sParams = "Cmd=set&serial=" + SN;
            for (int i = 1; i < keys.Length - 1; i++)
                sParams += ("&" + keys[i - 1] + "=" + remaining[keys[i - 1]].ToString());

            string result = HttpPost(oUrl, sParams);
            if (result == null) throw new Exception("Unable to communicate with Contoso server");
            String[] resArray = result.Split('^');
            if (resArray.Length == 0) throw new Exception("Malformed result received from Contoso server.");
            if (resArray[0][0] != '0') throw new Exception(resArray[0]);
        }

        /// <summary>
        /// Downloads synchronously to DbDir/DbName, replacing the very file InstallDb opens. It
        /// needs the WebHelper(InstallDb) constructor because idb is dereferenced here. Any failure
        /// is rethrown with the target path in front of the original message.
        /// </summary>
        public void downloadxInstall()
        {
            string sError = string.Empty;

            System.Net.WebClient webClient = new System.Net.WebClient();
            webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(webClient_DownloadFileCompleted);

            System.Uri File_url = new Uri(oDUrl);
            string dbPath = Path.Combine(idb.DbDir, idb.DbName);

            sError = "Path = " + dbPath;
            try
            {
                webClient.DownloadFile(File_url, dbPath);
            }
            catch (Exception ex)
            {
                throw new Exception(sError + Environment.NewLine + ex.Message);
            }
        }

        private void webClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {   // there was some kind of exception
                throw new Exception("Error: " + e.Error.Message);
            }
        }


    }
}
