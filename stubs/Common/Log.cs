// Stand-in for the maker's Renlerio.Common.Utility logging: each entry is one XML document, written as a file in
// SharedSettings.LogPath or as a row of the Log table (MariaDB through MySqlConnector instead of SQL Server).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Configuration;
using System.Xml.Linq;
using MySqlConnector;
using Renlerio.Common.Configuration;

namespace Renlerio.Common.Utility
{
    public static class Log
    {
        private static readonly object _syncObj = new object();

        public static void Write(string msg)
        {
            write("Information", null, msg);
        }

        public static void Write(string body, string subject)
        {
            write("Information", subject, body);
        }

        public static void WriteError(string msg)
        {
            write("Error", null, msg);
        }

        public static void WriteWarning(string msg)
        {
            write("Warning", null, msg);
        }

        public static void WriteException(Exception ex, string msg)
        {
            write("Error", null, msg + Environment.NewLine + ex);
        }

        /// <summary>Writes only when level is at most the appSettings "DiagnosticLevel" (missing or invalid: never).</summary>
        public static void WriteDiagIf(int level, Func<string> message)
        {
            try
            {
                int configured;
                if (int.TryParse(WebConfigurationManager.AppSettings["DiagnosticLevel"], out configured) && level <= configured)
                    write("Diagnostic", null, message());
            }
            catch
            {
            }
        }

        private static void write(string type, string subject, string message)
        {
            try
            {
                var date = DateTime.Now;
                var entryName = date.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var xml = new XElement("logEntry", new XAttribute("type", type), new XAttribute("date", date.ToString("o", CultureInfo.InvariantCulture)),
                    new XElement("subject", subject ?? string.Empty), new XElement("message", message ?? string.Empty)).ToString();
                lock (_syncObj)
                {
                    var cs = SharedSettings.LogDatabaseConnectionString;
                    if (string.IsNullOrEmpty(cs))
                    {
                        File.WriteAllText(Path.Combine(SharedSettings.LogPath, entryName + ".xml"), xml);
                        return;
                    }
                    using (var connection = new MySqlConnection(cs))
                    using (var cmd = new MySqlCommand("INSERT INTO Log (EntryName, Date, MessageXml) VALUES (@EntryName, @Date, @MessageXml)", connection))
                    {
                        cmd.Parameters.AddWithValue("@EntryName", entryName);
                        cmd.Parameters.AddWithValue("@Date", date);
                        cmd.Parameters.AddWithValue("@MessageXml", xml);
                        connection.Open();
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
                // A failing log never fails its caller.
            }
        }
    }

    public sealed class LogReaderOptions
    {
        public string ConnectionString { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
    }

    public sealed class DatabaseLogEntryInfo
    {
        public string EntryName { get; set; }
        public DateTime Date { get; set; }
        public string MessageXml { get; set; }
    }

    public class DatabaseLogReader
    {
        public IEnumerable<DatabaseLogEntryInfo> ReadPage(LogReaderOptions options)
        {
            var entries = new List<DatabaseLogEntryInfo>();
            using (var connection = new MySqlConnection(options.ConnectionString))
            using (var cmd = new MySqlCommand("SELECT EntryName, Date, MessageXml FROM Log ORDER BY Id DESC LIMIT @Limit OFFSET @Offset", connection))
            {
                cmd.Parameters.AddWithValue("@Limit", options.PageSize);
                cmd.Parameters.AddWithValue("@Offset", options.PageIndex * options.PageSize);
                connection.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        entries.Add(new DatabaseLogEntryInfo { EntryName = reader.GetString(0), Date = reader.GetDateTime(1), MessageXml = reader.GetString(2) });
                }
            }
            return entries;
        }

        /// <summary>Deletes every log row; false when that fails.</summary>
        public bool Clear(LogReaderOptions options)
        {
            try
            {
                using (var connection = new MySqlConnection(options.ConnectionString))
                using (var cmd = new MySqlCommand("DELETE FROM Log", connection))
                {
                    connection.Open();
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
