/*
 * Holds the MySQL connection settings that getInfo reads from an XML file, the connection string
 * built from them, and the server's executable folder.
 */
using System.Windows.Forms;

namespace xUpdate.Framework
{
    public class dbMySQLInfo
    {
        public string url { get; set; }
        public string user { get; set; }
        public string database { get; set; }
        public string port { get; set; }
        public string password { get; set; }
        public string connection { get; set; }
        public string exePath { get; set; }
    }
}
