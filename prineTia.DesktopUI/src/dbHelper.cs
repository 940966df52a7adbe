/*
 * Reads and writes the module configuration database prineTia.db and reads the install database
 * xInstall.db through sqlite-net. Every query method opens its own SQLiteConnection to a path
 * fixed at construction and disposes it before returning, so no connection is held between calls.
 * The constructors place both files either in two fixed folders or in one folder the caller gives,
 * and they throw when either file is missing. prineTia.db can also be copied to prineTia.bak and
 * back, and files beside it deleted, with each of these reporting failure as false rather than as
 * an exception.
 */
using System;
using System.Collections.Generic;

using System.IO;
using prineTia.Framework;
using SQLite;
using System.Linq;
using System.Windows.Forms;
// The module status is the framework's eoModuleStatus.
using eStatus = prineTia.Framework.eoModuleStatus;

namespace prineTia.DesktopUI
{
    /// <summary>
    /// The row shape for the module queries below: the query's column names, including the
    /// device_type alias, decide which properties get filled, and the rest keep their defaults.
    /// </summary>
    public class qModule
    {
        public string module_name { get; set; }
        public string module_type { get; set; }
        public string image_name { get; set; }
        public string module_uid { get; set; }
        public string device_type { get; set; }
        /// <summary>
        /// No query here selects status, connector_type or param, so these keep their defaults.
        /// </summary>
        public eStatus status { get; set; }

        public string connector_type { get; set; }

        public Dictionary<string, string> param { get; set; }
    }

    public class dbHelper
    {
        /// <summary>
        /// The idb fields point at xInstall.db; the xdb fields point at prineTia.db and its backup
        /// prineTia.bak in the same folder.
        /// </summary>
        private string m_idbDir;
        private string m_idbName;
        private string m_idbPath;

        private string m_xdbDir;
        private string m_xdbName;
        private string m_xdbPath;


        private string m_xBackupPath;
        private string m_xdbBackupName;

        /// <summary>
        /// Without arguments, the two databases live in separate subfolders, xInstall and prineTia,
        /// of the common application data folder.
        /// </summary>
        public dbHelper()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"TorsaLor\xInstall"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"TorsaLor\prineTia"))
        {
        }
        /// <summary>
        /// Opens prineTia.db and xInstall.db in one folder (the program's --db-path=) instead of the
        /// ProgramData folders.
        /// </summary>
        public dbHelper(string dbDir_)
            : this(dbDir_, dbDir_)
        {
        }
        /// <summary>
        /// Checks the install database first, so when both files are missing the message names the
        /// install DB.
        /// </summary>
        private dbHelper(string idbDir_, string xdbDir_)
        {
            //ProgramData
            m_idbName = @"xInstall.db";
            m_idbDir = idbDir_;
            m_idbPath = Path.Combine(m_idbDir, m_idbName);

            //prineTia.db - used as initial setup information.
            m_xdbName = @"prineTia.db";
            m_xdbBackupName = @"prineTia.bak";
            m_xdbDir = xdbDir_;
            m_xdbPath = Path.Combine(m_xdbDir, m_xdbName);
            m_xBackupPath = Path.Combine(m_xdbDir, m_xdbBackupName);

            // Problem?
            if (!File.Exists(m_idbPath))
            {
                throw (new Exception("Cannot locate Install DB"));
            }

            // Problem?
            if (!File.Exists(m_xdbPath))
            {
                throw (new Exception("Cannot Locate prineTia DB"));
            }
        }
        /// <summary>
        /// The queue file is looked up beside prineTia.db; returns true when it is absent or
        /// deleted, and false only when File.Delete throws.
        /// </summary>
        public bool deleteDBQueue(string dbQueueName)
        {
            bool status = true;
            string dbQueuePath = Path.Combine(this.m_xdbDir, dbQueueName);

            if (File.Exists(dbQueuePath))
            {

                try
                {
                    File.Delete(dbQueuePath);
                }
                catch (Exception ex)
                {
                    status = false;
                }

            }

            return status;
        }
        /// <summary>
        /// Overwrites any earlier prineTia.bak, and returns false instead of throwing when the copy
        /// fails.
        /// </summary>
        public bool backupXdb()
        {
            bool status = true;

            try
            {
                File.Copy(this.m_xdbPath, this.m_xBackupPath, true);
            }
            catch (Exception ex)
            {
                status = false;
            }

            return status;
        }
        /// <summary>
        /// Copies prineTia.bak over prineTia.db, and returns false when the backup is missing or
        /// the copy fails.
        /// </summary>
        public bool restoreXdb()
        {
            bool status = true;

            try
            {
                File.Copy(this.m_xBackupPath, this.m_xdbPath, true);
            }
            catch (Exception ex)
            {
                status = false;
            }

            return status;
        }
        /// <summary>
        /// Returns the number of module rows removed; their params stay until deleteParam is called
        /// for each name.
        /// </summary>
        public int deleteModuleByParent(string parent)
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_xdbPath, true))
            {
                return cnn.Execute("Delete From module Where parent_module_name = ?", parent);
            }
        }
        public int deleteModuleByName(string module_name)
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_xdbPath, true))
            {
                return cnn.Execute("Delete From module Where module_name = ?", module_name);
            }
        }
        /// <summary>
        /// Removes every param row of one module and returns how many rows were removed.
        /// </summary>
        public int deleteParam(string module_name)
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_xdbPath, true))
            {
                return cnn.Execute("Delete From param Where module_name = ?", module_name);
            }
        }

        /// <summary>
        /// Insert and Update map the object to its table by type and return the rows affected;
        /// Update finds the row by the type's primary key.
        /// </summary>
        public int insertModule(prineTia.Framework.xModule module)
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_xdbPath, true))
            {
                return cnn.Insert(module);
            }
        }
        public int updateModule(prineTia.Framework.xModule module)
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_xdbPath, true))
            {
                return cnn.Update(module);
            }
        }
        public int insertParam(prineTia.Framework.xParam param)
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_xdbPath, true))
            {
                return cnn.Insert(param);
            }
        }

        public int updateParam(prineTia.Framework.xParam param)
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_xdbPath, true))
            {
                return cnn.Update(param);
            }
        }

        /// <summary>
        /// Builds a name-to-value map for one module. It is empty when the module has no params,
        /// and ToDictionary throws ArgumentException if a name appears twice.
        /// </summary>
        public Dictionary<string, string> readParam(string module_name)
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_xdbPath, true))
            {
                var result = cnn.Query<global::prineTia.Framework.xParam>(@"Select p1.[module_name],
                             p1.[name],
                             p1.[value]  
                    from param as p1 
                    Where p1.[module_name] = ?",
                                    module_name).ToDictionary(key => key.name, val => val.value);
                return result;
            }
        }
        /// <summary>
        /// Selects only module_name, so the out list tells just which rows matched; it is empty,
        /// not null, when the name is free.
        /// </summary>
        public bool moduleExists(string name, out List<qModule> module)
        {
            bool result = false;
            module = null;
            using (SQLiteConnection cnn = new SQLiteConnection(m_xdbPath, true))
            {

                module = cnn.Query<qModule>(@"Select m1.[module_name]
                        from module as m1
                        where m1.[module_name] = ?", name);

                if (module.Count > 0)
                {
                    result = true;
                }
            }
            return result;
        }

        
        /// <summary>
        /// The condition on m2.[name] sits in WHERE, not in the join, so modules without a
        /// device_type param are dropped, and a module with two device_type rows is listed twice.
        /// </summary>
        public List<qModule> readModules()
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_xdbPath, true))
            {
                var query =  cnn.Query<qModule>(@"Select m1.[module_name],
                    m1.[module_type],
                    m1.[image_name],
                    m1.[description],
                    m1.[module_uid],
                    m2.[value] as device_type
                    from module as m1 
                    left join param as m2 on m2.[module_name] = m1.[module_name] 
                    where m2.[name] = 'device_type'");

                return query;
            }
        }

        /// <summary>
        /// Groups param_default rows by module_subtype into a map of subtype to (name to value). It
        /// relies on the ORDER BY so that each subtype's rows arrive together, and a subtype change
        /// stores the finished group and starts a new one. For example, rows (a,x), (a,y), (b,z)
        /// give {a:{x,y}, b:{z}}.
        /// </summary>
        public Dictionary<string,Dictionary<string,string> >readParamDefault()
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_xdbPath, true))
            {
                Dictionary<string, Dictionary<string, string>> output = new Dictionary<string, Dictionary<string, string>>();
                Dictionary<string, string> subDictionary = new Dictionary<string, string>();

                var result = cnn.Query<global::prineTia.Framework.xParamDefault>(@"Select * 
                        from param_default as D1 
                        Order By D1.[module_subtype]");

                string module_subtype=string.Empty;
                foreach (var item in result)
                {
                    if (module_subtype != item.module_subtype)
                    {
                        if (module_subtype != string.Empty)
                        {
                            output.Add(module_subtype, subDictionary);
                        }

                        module_subtype = item.module_subtype;
                        subDictionary = new Dictionary<string, string>();
                    }

                    // A repeated name within one subtype makes Add throw ArgumentException.
                    subDictionary.Add(item.name, item.value);
                    
                }

                // The loop never stores the last group, so it is added here; with no rows the
                // result is empty.
                if (module_subtype != string.Empty)
                {
                    output.Add(module_subtype, subDictionary);
                }

                return output;
            }
        }
        /// <summary>
        /// These four methods each read every row of one xInstall.db table into a list of its
        /// mapped type.
        /// </summary>
        public List<iInstruments> readInstruments()
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_idbPath, true))
            {
                var query = cnn.Query<iInstruments>(@"select * from Instruments");

                return query;
            }
        }
        public List<iHosts> readHosts()
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_idbPath, true))
            {
                var query = cnn.Query<iHosts>(@"select * from hosts");
                return query;
            }
        }
        public List<iDevices> readDevices()
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_idbPath, true))
            {
                var query = cnn.Query<iDevices>(@"select * from devices");
                return query;
            }
        }
        public List<iConnectors> readConnectors()
        {
            using (SQLiteConnection cnn = new SQLiteConnection(m_idbPath, true))
            {
                var query = cnn.Query<iConnectors>(@"select * from connectors");
                return query;
            }
        }


    }
}
