// Stand-in for the maker's Renlerio.Common.DataAccess library: the SQL Server data access it wraps is
// replaced by MariaDB, reached through MySqlConnector.
using System;
using System.Data;
using MySqlConnector;

namespace Renlerio.Common.DataAccess
{
    public enum DataType
    {
        VarChar, Integer
    }

    public sealed class DatabaseCredentials
    {
        public DatabaseCredentials(string server, string database, string userName, string password)
        {
            Server = server;
            Database = database;
            UserName = userName;
            Password = password;
        }

        public string Server { get; private set; }
        public string Database { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }

        /// <summary>A MySqlConnector connection string; the server is "host" or "host,port". No enlisting in
        /// System.Transactions: under Mono it left pooled connections in transactions that read old snapshots.</summary>
        public string ConnectionString
        {
            get
            {
                var parts = (Server ?? string.Empty).Split(',', ':');
                var builder = new MySqlConnectionStringBuilder { Server = parts[0], Database = Database ?? string.Empty, UserID = UserName ?? string.Empty, Password = Password ?? string.Empty, AutoEnlist = false };
                if (parts.Length > 1) builder.Port = uint.Parse(parts[1]);
                return builder.ConnectionString;
            }
        }
    }

    public sealed class DataCommand : IDisposable
    {
        public DataCommand(string text, CommandType type)
        {
            Command = new MySqlCommand(text) { CommandType = type };
        }

        public MySqlCommand Command { get; private set; }

        public DatabaseCredentials Credentials { get; set; }

        public IDbDataParameter AddParameter(string name, DataType type, int size = 0)
        {
            var parameter = Command.Parameters.Add(name, type == DataType.Integer ? MySqlDbType.Int32 : MySqlDbType.VarChar);
            if (size > 0) parameter.Size = size;
            return parameter;
        }

        public void Dispose()
        {
            Command.Dispose();
        }
    }

    public static class Data
    {
        /// <summary>Runs the command on a connection of its own; disposing the reader closes the connection.</summary>
        public static IDataReader GetDataReader(DataCommand cmd)
        {
            var connection = open(cmd);
            try
            {
                return cmd.Command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        public static int ExecuteNonQuery(DataCommand cmd)
        {
            using (open(cmd))
                return cmd.Command.ExecuteNonQuery();
        }

        public static object ExecuteScalar(DataCommand cmd)
        {
            using (open(cmd))
                return cmd.Command.ExecuteScalar();
        }

        private static MySqlConnection open(DataCommand cmd)
        {
            var connection = new MySqlConnection(cmd.Credentials.ConnectionString);
            connection.Open();
            cmd.Command.Connection = connection;
            return connection;
        }
    }

    public static class DataUtil
    {
        /// <summary>The schema version recorded in the database's SchemaVersion table.</summary>
        public static string GetDatabaseVersion(DatabaseCredentials creds)
        {
            using (var cmd = new DataCommand("SELECT Version FROM SchemaVersion", CommandType.Text) { Credentials = creds })
                return Convert.ToString(Data.ExecuteScalar(cmd));
        }
    }
}
