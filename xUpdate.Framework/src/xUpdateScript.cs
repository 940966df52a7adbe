/*
 * Describes one database update job: the database location and type, its script folder, the
 * service to query, and an optional program run afterwards. The constructor starts every field as
 * an empty string.
 */
namespace xUpdate.Framework
{
    public class xUpdateScript
    {
        public string dbPath { get; set; }
        public string dbName { get; set; }
        public string scriptPath { get; set; }
        public string serviceName { get; set; }
        public string serviceDesctiption { get; set; }
        public string dbType { get; set; }
        public string PostExe { get; set; }

        public xUpdateScript()
        {
            dbPath = string.Empty;
            dbName = string.Empty;
            scriptPath = string.Empty;
            serviceName = string.Empty;
            serviceDesctiption = string.Empty;
            dbType = string.Empty;
            PostExe = string.Empty;
        }
    }

}
