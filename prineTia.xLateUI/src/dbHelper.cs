/*
 * Reads route, module, connector and engine-name records from an SQLite database through
 * sqlite-net, and writes module parameters back to it. Every method opens its own connection on
 * m_dbPath inside a using block, so no connection is shared between calls and each one is closed
 * before the method returns. The single-record lookups throw when their query returns zero rows or
 * more than one, so callers get exactly one record or an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using prineTia.Framework;
using SQLite;

namespace prineTia.xLateUI
{
    public class dbHelper:prineTia.Framework.ConfigDb
    {
        public string m_xdbPath { get; set; }
        /// <summary>
        /// Only sets m_xdbPath; the queries in this class open m_dbPath instead.
        /// </summary>
        public void setDbPath(string path)
        {
            m_xdbPath = path;
        }
        public dbHelper(string  path_): base(path_)
        {
            
        }
        public List<xRoute> readRoutes()
        {
            

            // The second argument, true, is sqlite-net's storeDateTimeAsTicks flag. An empty route
            // table yields an empty list, not an exception.
            using (SQLiteConnection db = new SQLiteConnection(m_dbPath, true))
            {
                List<xRoute> p =
                    db.Query<xRoute>(
                        "Select * From route");

                return p;
            }
        }

      
        public xRoute readRoute(string descr)
        {
            

            using (SQLiteConnection db = new SQLiteConnection(m_dbPath, true))
            {
                List<xRoute> p =
                    db.Query<xRoute>(
                        @"Select *
                        From route as r1 
                        Where r1.[description] = ?", descr);

                // Both a missing description and a duplicated one throw, so two routes sharing a
                // description never quietly return the first.
                if (p.Count != 1)
                {
                    throw new Exception("Route for " +descr + " Not found");
                }
                return p[0];
            }
        }

        public xModule readModule(string  name)
        {
            using (SQLiteConnection db = new SQLiteConnection(m_dbPath, true))
            {

                List<xModule> l =
                    db.Query<xModule>(
                        @"Select * 
                        From module as m1
                        WHere m1.module_name = ?", name);
                // Same exactly-one rule as readRoute, keyed on module_name.
                if (l.Count != 1)
                {
                    throw new Exception("Module for " + name + " Not Found");
                }

                return l[0];
                
            }
          
        }
        /// <summary>
        /// Relies on having excess rows, associated with their own unique name-stored in the "name" field. 
        /// </summary>
        public string readTranslatorName()
        {
            using (SQLiteConnection db = new SQLiteConnection(m_dbPath, true))
            {
               
                // ToDictionary throws if two rows share a name, and the indexer below throws
                // KeyNotFoundException when no engine_name row exists.
                Dictionary<string, string> dict = db.Table<xInfo>().ToDictionary(key => key.name, val => val.value);
                return dict["engine_name"];
                
            }
               
               
        }

        /// <summary>
        /// Reads the table for a connector associated with the module and returns it.
        /// </summary>
        public xModule readConnector(string parent)
        {
            using (SQLiteConnection db = new SQLiteConnection(m_dbPath, true))
            {

                // Matches on parent_module_name, so this finds the child of the given module; a
                // parent with two children throws "2 Connectors found for ...".
                List<xModule> l =
                    db.Query<xModule>(
                        @"Select *
                        From module as m1
                        Where m1.parent_module_name = ?", parent);
                if (l.Count != 1)
                {
                    throw new Exception(l.Count.ToString()  + " Connectors found for " + parent);
                }

                return l[0];
                
            }
        }
      
        public void updateParams(xParamDictionary _params, string _module)
        {
            foreach (KeyValuePair<string, string> parms in _params)
            {
                xParam param = new xParam();
                param.module_name = _module;
                param.name = parms.Key;
                param.value = parms.Value;
                // A fresh connection is opened for each dictionary entry.
                using (SQLiteConnection db = new SQLiteConnection(m_dbPath, true))
                {
                    List<xParam> p =
                     db.Table<xParam>().Where(x => x.module_name == _module && x.name == parms.Key).ToList();



                    // A row is written only when this module/name pair is absent or its stored
                    // value differs, so unchanged values cause no write.
                    if (p.Count == 0) // there is no parameter for this value so enter it.
                    {
                        db.InsertOrReplace(param);
                    }
                    else
                    {
                        if (p[0].value != parms.Value)
                        {

                            db.InsertOrReplace(param);
                        }
                    }

                }


            }
        }   
    }
}
