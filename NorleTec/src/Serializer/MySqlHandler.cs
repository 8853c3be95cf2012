using System.Data;
using MySqlConnector;

namespace Serializer
{
    /// <summary>
    /// Runs the program's SQL against a MySQL or MariaDB server. Each call opens and closes its own
    /// connection, so one handler may be used from several threads.
    /// </summary>
    public class MySqlHandler
    {
        private readonly string connectionString;

        public MySqlHandler(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public int ExecuteQuery(string query)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            using (MySqlCommand command = new MySqlCommand(query, connection))
            {
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }

        public DataTable ExecuteQueryWithReponseData(string query)
        {
            DataTable table = new DataTable();
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            using (MySqlCommand command = new MySqlCommand(query, connection))
            {
                connection.Open();
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    table.Load(reader);
                }
            }
            return table;
        }

        /// <summary>
        /// The first column of the first row as text, or null when the query gives no row.
        /// </summary>
        public string ExecuteQuerySingleStringResponse(string query)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            using (MySqlCommand command = new MySqlCommand(query, connection))
            {
                connection.Open();
                object value = command.ExecuteScalar();
                return value == null ? null : value.ToString();
            }
        }
    }
}
