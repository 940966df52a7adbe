/*
 * Reads and edits a SQLite configuration database through sqlite-net. It covers engine identity
 * from the info table plus module, parameter, route, filter, code-map and HL7 rule records.
 * ConfigDbBase holds the single instance, and the non-public constructor makes the path absolute,
 * then loads the info table, throwing if the file is missing. Every other method opens its own
 * connection on m_dbPath, runs its query or command and disposes it, so only the path, the backup
 * path and the values read at construction persist between calls. Module parameters resolve in
 * layers, with param rows overriding param_default rows, and the logger context reads the log
 * level from the database once loading has finished.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using SQLite;

namespace prineTia.Framework
{
    /// <summary>
    /// Reached as ConfigDb.Instance after ConfigDbBase.OpenInstance invokes the protected string
    /// constructor by reflection. It also implements IProvideLoggerContext, and the Logger built in
    /// the constructor is handed this object as that context.
    /// </summary>
    public class ConfigDb : ConfigDbBase<ConfigDb>, IProvideLoggerContext
    {
        protected ILogger  m_log;
        protected string   m_dbPath;
        /// <summary>
        /// Stays empty until BackUpDb succeeds. A failed backup resets it to empty, and RestoreDb
        /// refuses to run while it is empty.
        /// </summary>
        protected string   m_backupPath = string.Empty;
        public    Guid     QuaritoDataServerUid    { get; set; } =new Guid("AA76F747-376E-440A-9D0A-218FDB94A3B6");

        protected ConfigDb( string dbPath )
        {
            // Created before ReadDb runs so loading can write to the log. While isInitialized is
            // still false, MaxLogLevel answers Info without opening the database.
            m_log    = new Logger( this );
            // Fixing the path as absolute here keeps later connections, DatabaseDir and the backup
            // location from shifting if the process's current directory changes.
            m_dbPath = Path.GetFullPath( dbPath ); // Convert to full path

            // Any failure in loading propagates out of the constructor, so OpenInstance does not
            // store an instance. Failures include a missing file, duplicate info names, a
            // malformed engine_uid or an out-of-range engine_heartbeat.
            ReadDb();
        }

        //--------------------------------------
        // Values from xInfo section of database
        //--------------------------------------
        public static bool          isInitialized   { get; private set; }
        /// <summary>
        /// Holds the whole info table as name/value pairs as it stood at construction. Later writes
        /// through InsertOrReplaceInfoParam or UpdateInfoGuid do not refresh it.
        /// </summary>
        public xParamDictionary     Info            { get; private set; }
        /// <summary>
        /// Remains Guid.Empty when info has no engine_uid value. ReadParams stamps this in-memory
        /// value into every parameter set it returns.
        /// </summary>
        public Guid  EngineUid       { get; private set; }
        public string       EngineName      { get; private set; }
        /// <summary>
        /// Left at zero when engine_heartbeat is absent. Text outside the short range, such as
        /// 40000, makes short.Parse throw during loading.
        /// </summary>
        public short        HeartbeatInterval { get; private set; }

        // Engine Facility
        public int          Facility        { get; private set; }

        //-------
        // Path's
        //-------
        public string       DatabaseDir     => Path.GetDirectoryName( m_dbPath ); 
        /// <summary>
        /// Both are derived from the absolute path. For example, "/data/cfg/config.db" gives
        /// DatabaseDir "/data/cfg" and DatabaseName "config.db".
        /// </summary>
        public string       DatabaseName    => Path.GetFileName     ( m_dbPath ); 
        public string       DatabasePath    => m_dbPath;


        //================ HELPER FUNCTIONS =================

        //-------------
        // IEHost info.
        //-------------
        private void ReadDb()
        {
            //----------
            // Open Db
            //----------
            if( !File.Exists( m_dbPath ) )
            {
                // The path goes only to the log; the thrown message stays generic.
                m_log?.Error( "Configuration database doesn't exist in "+ m_dbPath );
                throw new Exception( "Unable to find configuration database, see log for more information" );
            }
            m_log?.Info( "Found configuration database in "+ m_dbPath );

            //------------
            // Read xinfo
            //------------
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // ToDictionary throws ArgumentException if two info rows share a name, so names in
                // the info table must be unique for the database to open at all.
                Info        = new xParamDictionary( db.Table<xInfo>().ToDictionary( key => key.name,  val => val.value ) );
                EngineName  = Info.ParamString( "engine_name", "" );

                // An empty or absent engine_uid leaves EngineUid at Guid.Empty. Any other text
                // must be a valid GUID, or Guid.Parse throws a FormatException that aborts
                // construction.
                string guid = Info.ParamString( "engine_uid", "");
                if( guid != string.Empty )
                    EngineUid = Guid.Parse( Info[ "engine_uid" ] );

                string heartbeat = Info.ParamString( "engine_heartbeat", "" );
                if( heartbeat != string.Empty )
                    HeartbeatInterval = short.Parse( Info[ "engine_heartbeat" ] );

                Facility = Info.ParamInt( "engine_facility_id", "0" );

            }

            // Set only after the info values are read, so MaxLogLevel starts consulting the
            // database from here on. Being static, it stays true across CloseInstance and any
            // later OpenInstance.
            isInitialized = true;

            // Builds one multi-line entry so the loaded identity appears together at Debug3;
            // Facility is not included.
            var sb = new StringBuilder();
            sb.AppendFormat( "Global params (xInfo):\n" );
            sb.AppendFormat( "\tschema_version = {0}\n", Info.ParamString( "schema_version", "" ) );
            sb.AppendFormat( "\tengine_name = {0}\n"   , EngineName );
            sb.AppendFormat( "\tengine_uid = {0}\n"    , EngineUid );
            sb.AppendFormat( "\tengine_heartbeat = {0}\n", HeartbeatInterval );
            m_log.Debug3( sb.ToString() );
        }

        /// <summary>
        /// Upsert keyed on name. A new name is inserted with all xInfo columns through sqlite-net's
        /// mapping, while an existing name gets its value and description replaced. The in-memory
        /// Info and EngineUid are not refreshed.
        /// </summary>
        public void InsertOrReplaceInfoParam(xInfo info_)
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                List<xInfo> param = db.Query<xInfo>( @"Select *
                        From info 
                        Where name = ?", info_.name );
                if(param.Count == 0)
                {
                    db.Insert( info_ );
                }
                else
                {
                    db.Execute( @"Update info
                        set value = ?,
                        description = ?
                        where name = ?", info_.value, info_.description, info_.name );
                }
            }
        }

        /// <summary>
        /// Resolves the effective parameters for one module in three layers. First come
        /// param_default rows whose module_type matches and whose subtype is "*" or the given
        /// subtype. Next, the module's own param rows override by name. Last, engine_uid is forced
        /// to EngineUid. For example, default timeout=30 plus module param timeout=60 yields
        /// timeout=60.
        /// </summary>
        public xParamDictionary ReadParams( string module_type_, string module_subtype_, string module_name_ )
        {
            Dictionary<string, string> dict = null;

            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Wildcard and exact-subtype defaults land in one dictionary. Which row is kept
                // for a repeated name is left to ToDictionaryLastDuplicateWins and the order in
                // which SQLite returns the rows.
                dict = db.Table<xParamDefault>()
                    .Where( itm => ( itm.module_type == module_type_ && ( itm.module_subtype == "*" || itm.module_subtype == module_subtype_ ) ) )
                    .ToDictionaryLastDuplicateWins( m_log, key => key.name, val => val.value );

                // Overrides are selected by module_name alone; the module's type and subtype play
                // no part here.
                Dictionary<string,string> arguments = db.Table<xParam>()
                    .Where( itm => itm.module_name == module_name_ )
                    .ToDictionaryLastDuplicateWins( m_log, key => key.name, val => val.value );

                // Apply engine specific settings (Override the defaults)
                foreach( var key in arguments.Keys )
                    dict[ key ] = arguments[ key ];

                // Assigned after the overrides, so a param row named engine_uid is replaced by the
                // engine identity read at construction.
                dict["engine_uid"]  = EngineUid.ToString();
            }

            // Write to log for debugging
            //--------------------------------------------------
            var sb    = new StringBuilder();
            // Logged after the connection has closed; every resolved pair is listed, engine_uid
            // included.
            sb.AppendFormat( "Params for "+ module_name_ +":\n" );
            foreach( var kvp in dict )
                sb.AppendFormat( "\t{0} = {1}\n", kvp.Key, kvp.Value );
            m_log.Debug3( sb.ToString() );

            xParamDictionary p = new xParamDictionary( dict );
            
            return p;
        }

        /// <summary>
        /// Read information for HL7 to text translator
        /// Note the xmitters have a parent module of system
        /// The plugins have a parent module of the translators name
        /// 
        /// This logic works correctly for xTranslator 1.4, where it is F,T,X -> H xmitter.  Didn't give this logic a lot thought for x2H translator in   2.*
        /// </summary>
        public List<xModule> ReadModulesOfTypeHost()
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Returns translator modules under "system" whose device_type param is HostOrders,
                // HostResults, HostBilling or HostADT, in ordinal order, disabled ones included.
                // Because the where clause tests m2 columns, modules without such a param row are
                // excluded despite the left join.
                List<xModule> module = db.Query<xModule>( @"
select
    m1.enabled,
    m1.module_uid,
    m1.module_type,
    m1.module_subtype,
    m1.module_name,
    m1.image_name,
    m1.ui_image_name,
    m1.ui_display_name,
    m1.parent_module_name,
    m1.description
from
    module as m1
left join
    param as m2 on m1.module_name = m2.module_name
where
    m1.parent_module_name = ? and
    m1.module_type = ? and
    m2.name = 'device_type' and
    m2.value In (?,?,?,?)
order by
    m1.ordinal;
",
                    "system",ModuleType.translator.ToString(),
                    "HostOrders","HostResults","HostBilling","HostADT" );

                return module;
            }
        }

        /// <summary>
        /// Returns the same column list as ReadModuleInfo, but disabled modules are included.
        /// ModuleType is matched by the text of its enum member name.
        /// </summary>
        public List<xModule> ReadAllModuleInfo( string parent_module_name_, ModuleType module_type_ )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                List<xModule> module = db.Query<xModule>( @"
select
    m1.enabled,
    m1.module_uid,
    m1.module_type,
    m1.module_subtype,
    m1.module_name,
    m1.image_name,
    m1.ui_image_name,
    m1.ui_display_name,
    m2.module_uid as parent_uid,
    m1.parent_module_name,
    m1.description
from
    module as m1
left join
    module as m2 on m1.parent_module_name = m2.module_name
where
    m1.parent_module_name = ? and
    m1.module_type = ? 
order by
    m1.ordinal;
", parent_module_name_, module_type_.ToString() );

                return module;
            }
        }

        /// <summary>
        /// Returns only modules with enabled = 1, ordered by ordinal within the parent and type.
        /// </summary>
        public List<xModule> ReadModuleInfo( string parent_module_name_, ModuleType module_type_ )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                List<xModule> module = db.Query<xModule>( @"
select
    m1.enabled,
    m1.module_uid,
    m1.module_type,
    m1.module_subtype,
    m1.module_name,
    m1.image_name,
    m1.ui_image_name,
    m1.ui_display_name,
    m2.module_uid as parent_uid,
    m1.parent_module_name,
    m1.description
from
    module as m1
left join
    module as m2 on m1.parent_module_name = m2.module_name
where
    m1.parent_module_name = ? and
    m1.module_type = ? and
    m1.enabled = 1
order by
    m1.ordinal;
", parent_module_name_, module_type_.ToString() );

                return module;
            }


        }

        public List<xModule> GetDestinationRoutesFor( string srcModuleName_ )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Uses an implicit join that yields one module per enabled route leaving
                // srcModuleName_, matched on the route's destination name. Disabled routes, and
                // routes naming a destination with no module row, produce nothing; no order is
                // specified.
                List<xModule> module = db.Query<xModule>( @"
select
    m.*
from
    module as m,    
    route as r
where
    r.enabled = 1 and
    r.dst_module_name = m.module_name and
    r.src_module_name = ?;
", srcModuleName_ );

                //LOG
                var sb = new StringBuilder();
                // With two matches for "A", the message is "Found 2 enabled route(s) for A:"
                // followed by one tab-indented "name (uid)" line per module. With none, it is
                // "Found 0 enabled route(s) for A."
                sb.AppendFormat( "Found {0} enabled route(s) for {1}{2}", module.Count, srcModuleName_, module.Count > 0 ? ":" : "." );
                foreach( var r in module )
                    sb.AppendFormat( "\n\t{0} ({1})", r.module_name, r.module_uid );
                m_log.Debug2( sb.ToString() );

                return module;
            }
        }

        // Read a module's code mappings
        public List<xMap> ReadModuleMap( string module_name_ )
        {

            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                //-------------
                // Catch xNode 2.7 and below.  These new databases don't have a map table.
                //-------------
                db.CreateTable<xMap>();

                // Returns every map row of the module, enabled or not and of any map_type, in no
                // set order. Thanks to the CreateTable call above, a database without a map table
                // yields an empty list instead of an error.
                List<xMap> maps = db.Query<xMap>( @"
select 
    m1.map_id,
    m1.enabled,
    m1.module_name,
    m1.map_type,
    m1.src_code,
    m1.dst_code,
    m1.dst_description,
    m1.dst_units
from
    map as m1
where
    m1.module_name = ?;
", module_name_ );

                return maps;
            }
        }

        /// <summary>
        /// Exact lookup by module, map type and source code. It returns a list so a caller can
        /// check for an existing mapping before adding one; an empty list means none exists.
        /// </summary>
        public List<xMap> readMap( string module_name, string map_type, string src_code )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                //Per 2 duplicate keys existing with the new code.  This method will be used adding new maps.  Don't want duplicate keys.
                db.CreateTable<xMap>();
                   
                List<xMap> maps = db.Query<xMap>( @"
                    select 
                        m1.map_id,
                        m1.enabled,
                        m1.module_name,
                        m1.map_type,
                        m1.src_code,
                        m1.dst_code,
                        m1.dst_description,
                        m1.dst_units
                    from
                        map as m1
                    where
                        m1.module_name = ? and
                        m1.map_type = ? and
                        m1.src_code = ?;", module_name, map_type, src_code );

                return maps;
            }
        }

        // Read a module's code mappings
        public List<xMap> ReadModuleMap( string module_name_, string map_type_ )
        {
        

            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                //-------------
                // Catch xNode 2.7 and below.  These new databases don't have a map table.
                //-------------
                db.CreateTable<xMap>();

                // Returns the same rows as the single-argument overload, narrowed to one map_type.
                List<xMap> maps = db.Query<xMap>( @"
select 
    m1.map_id,
    m1.enabled,
    m1.module_name,
    m1.map_type,
    m1.src_code,
    m1.dst_code,
    m1.dst_description,
    m1.dst_units
from
    map as m1
where
    m1.module_name = ? and
    m1.map_type = ?;
", module_name_, map_type_ );

                return maps;
            }
        }

        public xMap ReadMap( xMap map )
        {
            using (SQLiteConnection db = new SQLiteConnection( m_dbPath, true ))
            {
                db.CreateTable<xMap>();
                return db.Get<xMap>( map );
            }
        }
        public void DeleteMap(xMap map_)
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                db.CreateTable<xMap>();

                // Matches on map_id only; the other fields of map_ are ignored, and deleting an
                // absent id is not an error.
                db.Execute( @"delete from map where map_id = ?;",map_.map_id );
            }
        }

        public void DeleteAllMaps(string module_)
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                db.CreateTable<xMap>();

                // Removes all maps of the module in one statement, whatever their type or enabled
                // state.
                db.Execute( @"delete from map where module_name = ?", module_ );
            }

        }

        public int InsertMap( xMap map  )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // The map methods share this CreateTable step, so inserts, updates and deletes
                // also work on a database that never had a map table.
                db.CreateTable<xMap>();

                // Returns the row count reported by sqlite-net's Insert, with columns taken from
                // xMap's mapping.
                return db.Insert( map );
            }

        }

        public void UpdateMap( xMap map )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                db.CreateTable<xMap>();

                // sqlite-net's Update locates the row through the primary key declared in xMap's
                // mapping.
                db.Update( map );
            }

        }

        public bool RouteExists(xRoute route_)
        {
            using (SQLiteConnection db = new SQLiteConnection(m_dbPath, true))
            {
                // The source/destination pair acts as a route's identity here and in DeleteRoute
                // and UpdateRoute; enabled and description are not compared.
                List <xRoute> route = db.Query<xRoute>(@"Select * from route 
                        Where src_module_name = ? And
                          dst_module_name = ?", route_.src_module_name, route_.dst_module_name);

                return (route.Count > 0);
            }
        }
        public void DeleteRoute( xRoute route_ )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                db.Execute( @"Delete From route 
                    Where src_module_name = ? And
                          dst_module_name = ?", route_.src_module_name, route_.dst_module_name );
             }
        }
        /// <summary>
        /// Changes only the enabled column. A pair that is not present is ignored rather than
        /// inserted, and RouteExists opens and closes its own connection before this one opens.
        /// </summary>
        public void UpdateRoute(xRoute route_)
        {
            if (!RouteExists(route_))
                return;

            using (SQLiteConnection db = new SQLiteConnection(m_dbPath, true))
            {
                db.Execute(@"Update route
                            set enabled = ?
                            where dst_module_name = ? And
                                  src_module_name = ?", route_.enabled, route_.dst_module_name, route_.src_module_name);
            }
        }


        public void InsertRoute( xRoute route_ )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Positional insert: the route table's columns must be in the order enabled,
                // src_module_name, dst_module_name, description. The pair is not checked first, so
                // callers can use RouteExists to avoid a second row.
                db.Execute( @"Insert Into route
                        values (?,?,?,?)"
                    , route_.enabled,route_.src_module_name,route_.dst_module_name,route_.description);
            }
        }

        public List<xRoute> ReadRoutes()
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                List<xRoute> route = db.Query<xRoute>( "Select * From route" );

                return route;
            }

        }

        public xRoute ReadRoute(string descr_)
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Matched by description. Anything other than exactly one match throws, so
                // duplicate descriptions fail just as a missing one does.
                List<xRoute> route = db.Query<xRoute>( @"Select *
                        From route as r1 
                        Where r1.[description] = ?", descr_ );

                if( route.Count != 1 ) throw new Exception( "Route for " + descr_ + " Not found" );
                return route[0];

            }

        }

        //------------
        // Module_filter
        //------------
        public List<xModuleFilter> ReadModuleFilters( string DsName_ )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Returns enabled filters for one data server, joined to module to add module_uid.
                // A filter naming a module with no module row is dropped by the inner join.
                List<xModuleFilter> f = db.Query<xModuleFilter>( @"
select
    mf.enabled,
    mf.dataserver_name,
    mf.module_name,
    mf.description,
    m.module_uid   
from
    module_filter as mf
inner join
    module as m on m.module_name = mf.module_name
where
    mf.enabled = 1 and
    mf.dataserver_name = ?
", DsName_ );

                return f.ToList<xModuleFilter>();
            }
        }

        public void InsertModuleFilter(xModuleFilter filter_)
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Positional insert in the table's column order: enabled, dataserver_name,
                // module_name, description.
                db.Execute( @"Insert Into module_filter
                        values (?,?,?,?)"
                    , filter_.enabled, filter_.dataserver_name, filter_.module_name, filter_.description );
            }

        }

        public void DeleteModuleFilter( xModuleFilter filter_ )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Identifies the filter by module and data server name; enabled and description
                // are not compared.
                db.Execute( @"Delete From module_filter 
                    Where module_name = ? And
                          dataserver_name = ?", filter_.module_name, filter_.dataserver_name );
            }

        }
        //----------
        // xModule Info
        //----------

        //Update database xinfo on QuaritoDataServer uid
        public void UpdateInfoGuid( Guid guid )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Updates only the stored engine_uid row, and changes nothing if that row does not
                // exist. EngineUid and Info keep the values read at construction, so ReadParams
                // keeps stamping the old id until the database is opened again.
                db.Execute( @"Update Info set value = ? Where name = ?", guid, "engine_uid" );
            }
        }

        public xModule ReadModule( string name_ )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Throws unless exactly one module row carries the name.
                List<xModule> module = db.Query<xModule>( @"Select * 
                        From module as m1
                        WHere m1.module_name = ?", name_ );
                if( module.Count != 1 ) throw new Exception( "Module for "+name_+ " Not Found" );
                return module[0];
            }
        }

        public xParamDictionary ReadDefaultConnectorParams()
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Returns all connector defaults regardless of module_subtype, with no module
                // overrides and no engine_uid added, unlike ReadParams.
                var dict = db.Table<xParamDefault>()
                    .Where( itm => itm.module_type == "connector")
                    .ToDictionaryLastDuplicateWins( m_log, key => key.name, val => val.value );

                xParamDictionary p = new xParamDictionary( dict );
                return p;
            }
        }

        public string ReadTranslatorName()
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Re-reads the info table, so it sees later changes that EngineName does not. It
                // throws KeyNotFoundException when there is no engine_name row, and
                // ArgumentException on duplicate names.
                var infoDict = db.Table<xInfo>().ToDictionary( key => key.name, val => val.value );
                return infoDict["engine_name"];
            }
        }
        
        //---------------
        // tcpConnector
        //---------------
        public xModule ReadConnector( string parent_ )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Expects exactly one child module under parent_ and does not check its type. Any
                // other count throws with that count in the message, for example "0 Connectors
                // found for X".
                List<xModule> connector = db.Query<xModule>( @"Select *
                        From module as m1
                        Where m1.parent_module_name = ?", parent_ );
                if( connector.Count != 1 ) throw new Exception( connector.Count.ToString()+" Connectors found for "+parent_ );
                return connector[0];
            }
        }

        public void InsertOrReplaceModule( xModule module )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Upsert keyed on module_name. The insert depends on the module table's physical
                // column order shown in the values list, which differs from xModule's property
                // order. The update rewrites every column, including module_name with its own
                // value.
                List<xModule> connector = db.Query<xModule>( @"Select * from module 
                        Where module_name = ?", module.module_name );

                if( connector.Count == 0 )
                {
                    db.Execute( @"Insert Into module
                        values (?,?,?,?,?,?,?,?,?,?,?)"
                        , module.enabled, module.ordinal, module.module_type, module.module_subtype,
                        module.module_name, module.parent_module_name, module.image_name, module.ui_image_name,
                        module.ui_display_name, module.module_uid, module.description
                    );
                }
                else
                {
                    db.Execute( @"Update module
                             set enabled = ?,
                                ordinal = ?,
                                module_type = ?,
                                module_subtype = ?,
                                module_name = ?,
                                parent_module_name = ?,
                                image_name = ?,
                                ui_image_name = ?,
                                ui_display_name = ?,
                                module_uid = ?,
                                description = ? 
                                where module_name = ?"
                    , module.enabled, module.ordinal, module.module_type, module.module_subtype,
                        module.module_name, module.parent_module_name, module.image_name, module.ui_image_name,
                        module.ui_display_name, module.module_uid, module.description, module.module_name );

                }
            }
        }

        /// <summary>
        /// Returns true when a connector default has exactly this name and value; rows are mapped
        /// to xParam only to be counted. Only module_type "connector" defaults are consulted,
        /// whichever module the parameter belongs to.
        /// </summary>
        bool isDefaultParam(xParam param_)
        {
            using (SQLiteConnection db = new SQLiteConnection(m_dbPath, true))
            {
                List<xParam> param = db.Query<xParam>(@"Select *
                            From param_default as d1
                            Where d1.name = ? and d1.value = ? and d1.module_type = ?",
                            param_.name, param_.value, "connector");

                if (param.Count == 0)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// For each pair, a value equal to the connector default deletes the module's override row
        /// so the default applies again, and any other value is upserted. With a default baud=9600,
        /// passing 9600 deletes the module's baud row, while 19200 inserts or updates it. The outer
        /// connection only runs the deletes; the checks and upserts open their own connections
        /// while it stays open.
        /// </summary>
        public void InsertOrReplaceParams( xParamDictionary params_, string module_ ) 
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                foreach( var item in params_ )
                {
                    xParam param = new xParam();
                    param.module_name = module_;
                    param.name = item.Key;
                    // No description is set, so a newly inserted row gets a null description.
                    param.value = item.Value;

                    if (isDefaultParam(param))
                        db.Execute( @"Delete From param Where module_name = ? And name = ?", param.module_name, param.name );

                    else
                        InsertOrReplaceParam(param);
                }
            }

        }

        public void InsertOrReplaceParam( xParam param_ )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Upsert keyed on module_name plus name. The insert is positional (module_name,
                // name, value, description), while the update changes only value and keeps any
                // existing description.
                List<xParam> param = db.Query<xParam>( @"Select *
                        From param as p1
                        Where p1.module_name = ? And p1.name = ?",param_.module_name, param_.name );

                if( param.Count == 0 )
                {
                    db.Execute( @"Insert Into param 
                            values (?,?,?,?)",param_.module_name,param_.name,param_.value, param_.description );
                }
                else
                {
                    db.Execute( @"Update param 
                            set value = ? 
                            Where module_name = ? And name = ?", param_.value, param_.module_name, param_.name );

                }
            }

        }
        public void DeleteParam( string module_name )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Removes every param row of the module, so ReadParams falls back entirely to
                // param_default for it.
                db.Execute( @"Delete From param Where module_name = ?", module_name );
            }
        }

        public int InsertModule( xModule module_ )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Inserted through sqlite-net's mapping without checking for an existing name;
                // returns the reported row count.
                return db.Insert( module_ );
            }
        }

        public void DeleteModule( string module_name )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Deletes only the module row. Its params, maps, routes, filters and child modules
                // are left as they are.
                db.Execute( @"Delete From module Where module_name = ?", module_name );
            }
        }

        /// <summary>
        /// Make a backup copy of the configuration database
        /// </summary>
        /// <returns>backup db path</returns>
        public string BackUpDb()
        {
            //Backup database
            string backupName = "BackUp-" + DateTime.Now.ToString( "yyMMddHHmmss" ) + ".db";
            // The backup goes in the same directory as the live database. It is named "BackUp-"
            // followed by a two-digit year, month, day, hour, minute and second in local time,
            // then ".db".
            string dbDir      = Path.GetDirectoryName( m_dbPath );

            //Full backup path
            m_backupPath = Path.Combine( dbDir, backupName );

            // File.Copy without overwrite fails if that name already exists, for example with two
            // backups in the same second. Any failure is logged, clears m_backupPath and returns
            // empty, so RestoreDb then returns false.
            try
            {
                File.Copy( m_dbPath , m_backupPath );
            }
            catch( Exception ex )
            {
                m_log?.Error( "Unable to back up configuration database to " + m_backupPath + ": " + ex.Message );
                m_backupPath = string.Empty;
                return string.Empty;
            }

            // Only the latest successful backup is remembered for RestoreDb.
            return m_backupPath;
        }

        /// <summary>
        /// Restore the configuration databse.  Call BackUpDb to set the restore path
        /// </summary>
        /// <returns>false if a restore path has not yet been set</returns>
        public bool RestoreDb()
        {
            // Returns false when no backup has succeeded in this instance, so there is nothing to
            // restore.
            if( m_backupPath == string.Empty ) return false;

            try
            {
                // Overwrites the live file, and any copy error becomes a false return.
                // m_backupPath is kept, so the same backup can be restored again, but values
                // already loaded such as Info and EngineUid are not re-read.
                File.Copy( m_backupPath, m_dbPath, true );
            }
            catch( Exception )
            {
                return false;
            }
            return true;
        }

        public List<xHl7Rules> ReadRules( string module_name )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Returns all rules of one module, in no set order.
                List<xHl7Rules> rules = db.Query<xHl7Rules>( @"
                    Select 
                        rule_id,
                        module_name,
                        rule_command,
                        rule_segment1,
                        rule_field1,
                        rule_comp1,
                        rule_scomp1,
                        rule_value1,
                        rule_segment2,
                        rule_field2,
                        rule_comp2,
                        rule_scomp2,
                        rule_value2
                    from
                        HL7Rules
                    where
                        module_name = ?", module_name );

                return rules;
            }
        }


        public int InsertRule( xHl7Rules rule_ )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // Inserted through sqlite-net's mapping; returns the reported row count.
                return db.Insert( rule_ );
            }
        }

        public void InsertOrReplaceRule(xHl7Rules rule_)
        {
            using (SQLiteConnection db = new SQLiteConnection(m_dbPath, true))
            {
                // Upsert by rule_id. With no match, InsertRule adds the row on its own connection;
                // otherwise sqlite-net's Update rewrites it through xHl7Rules' primary key
                // mapping.
                List<xHl7Rules> rule = db.Query<xHl7Rules>(@"Select *
                        From hl7Rules
                        Where rule_id = ?", rule_.rule_id);
                if (rule.Count == 0)
                { InsertRule(rule_); }
                else
                    db.Update(rule_);
            }
        }

        public void DeleteRule( xHl7Rules rule_ )
        {
            using( SQLiteConnection db = new SQLiteConnection( m_dbPath, true ) )
            {
                // sqlite-net deletes the row identified by the primary key in xHl7Rules' mapping.
                db.Delete( rule_ );
            }

        }

        //==============
        // Interface IProvideLoggerContext -- Must be implemented in order to write to log
        //==============
        string IProvideLoggerContext.CallerName => "ConfigDB";
        /// <summary>
        /// Directory name handed to the logger through the context interface.
        /// </summary>
        string IProvideLoggerContext.LogDirectory => "prineTia";
        
        /// <summary>
        /// Evaluated on every read and opens a fresh connection each time. The lookup order is:
        /// Info before loading finishes, then log_level for module 'system' from param, then from
        /// param_default when param has no such row, with TableExists guarding each query.
        /// Enum.TryParse here is case-sensitive and also accepts numeric text, so "3" yields (LL)3;
        /// no row or unparseable text gives Info.
        /// </summary>
        LL IProvideLoggerContext.MaxLogLevel
        {
            get
            {
                // NOTE:
                // This is a special hack to give the logger engines to be dynamically turned on/off
                // related to the ConfigDB's Logging helper.
                //

                // 1) Not initialized
                if (!isInitialized) return LL.Info;

                using (SQLiteConnection db = new SQLiteConnection(m_dbPath, true))
                {
                    List<xInfo> logLevel = null;
                    if (db.TableExists("param"))
                    {
                        // Rows are mapped into xInfo only to carry value; name and description
                        // stay null.
                        logLevel = db.Query<xInfo>("select value from param where module_name = 'system' and name = 'log_level'");
                    }
                    if ((logLevel == null || logLevel.Count == 0) && db.TableExists("param_default"))
                    {
                        logLevel = db.Query<xInfo>("select value from param_default where module_type = 'system' and name = 'log_level'");
                    }

                    // 2) Pull from xNodeQuarito::Param[LogLevel]
                    if (logLevel != null && logLevel.Count > 0 && Enum.TryParse(logLevel[0].value, out LL maxLevel))
                        return maxLevel;
                    

                    // 3) INACTIVE
                    return LL.Info;
                }
            }
        }

    }

}
