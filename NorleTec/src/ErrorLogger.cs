using System;
using System.Configuration;
using System.IO;
using MySqlConnector;

namespace NorleTec
{
    /// <summary>
    /// Notes messages in umlog.txt in the current directory and, when asked, in the ErrorLog table
    /// of the unpacker database. It is called from catch blocks on several threads, so it never
    /// throws.
    /// </summary>
    public static class ErrorLogger
    {
        public enum LogType { SYSTEM, USER }

        public const string LogFile = "umlog.txt";

        private static readonly object fileLock = new object();

        public static void noteError(string message, LogType type, bool storeInDb)
        {
            DateTime time = DateTime.Now;
            try
            {
                lock (fileLock)
                {
                    File.AppendAllText(LogFile, string.Format("{0} {1}: {2}{3}", time, type, message, Environment.NewLine));
                }
            }
            catch (Exception)
            {
            }

            if (!storeInDb)
                return;

            try
            {
                using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["unpacker-db"].ConnectionString))
                using (MySqlCommand command = new MySqlCommand("INSERT INTO ErrorLog (timestamp, type, message) VALUES (@timestamp, @type, @message)", connection))
                {
                    command.Parameters.AddWithValue("@timestamp", time);
                    command.Parameters.AddWithValue("@type", type.ToString());
                    command.Parameters.AddWithValue("@message", message);
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
