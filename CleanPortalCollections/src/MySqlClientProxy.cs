// MySqlClient.MySqlClientProxy: the MySQL wrapper the clean-up reads and deletes through, over the
// MySqlConnector package. It connects on construction with the connection string in the
// environment variable PORTAL_MYSQL (e.g. "Server=127.0.0.1;Port=3307;User ID=root;Password=...").
using System;
using System.Data;
using MySqlConnector;

namespace MySqlClient {
    public class MySqlClientProxy : IDisposable {
        private MySqlConnection m_connection;

        public MySqlClientProxy() {
            m_connection = new MySqlConnection(Environment.GetEnvironmentVariable("PORTAL_MYSQL"));
            m_connection.Open();
        }

        public DataTable DtQuery(string sql_) {
            var table = new DataTable();
            using (var adapter = new MySqlDataAdapter(sql_, m_connection)) {
                adapter.Fill(table);
            }
            return table;
        }

        public int Delete(string sql_) {
            using (var cmd = new MySqlCommand(sql_, m_connection)) {
                return cmd.ExecuteNonQuery();
            }
        }

        public void Dispose() {
            m_connection.Dispose();
        }
    }
}
