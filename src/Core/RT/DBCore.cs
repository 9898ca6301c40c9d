/*
 * Runs PostgreSQL statements through Npgsql, opening a new connection for each Execute or Query
 * with the string kept in DatabaseManager.ConnectionString. Initialize must run first. It connects
 * with the given string and creates the named database if pg_database lacks it. It then switches
 * the stored string to that database and runs the schema script from sqlFile.
 */
using System.Data;
using System.IO;
using Npgsql;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.DBCore
{
    public class DatabaseManager
    {
        internal static string ConnectionString;

        public void Initialize(string connectionString, string dbName, string sqlFile)
        {
            ConnectionString = connectionString;
            // This check and the CREATE run against the database named in the original connection
            // string, before the switch below.
            if (DB.Query("SELECT 1 FROM pg_database WHERE datname = @p0", dbName).Rows.Count == 0)
                DB.Execute("CREATE DATABASE \"" + dbName + "\"");
            // From here on, every DB call targets dbName.
            ConnectionString = new NpgsqlConnectionStringBuilder(connectionString) { Database = dbName, Enlist = false }.ConnectionString;
            DB.Execute(File.ReadAllText(sqlFile));
            LOG.Write("DatabaseManager initialized, database " + dbName);
        }

        public void Terminate()
        {
            NpgsqlConnection.ClearAllPools();
        }
    }

    public static class DB
    {
        public static int Execute(string sql, params object[] args)
        {
            using (var conn = new NpgsqlConnection(DatabaseManager.ConnectionString))
            using (var cmd = Command(conn, sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public static DataTable Query(string sql, params object[] args)
        {
            using (var conn = new NpgsqlConnection(DatabaseManager.ConnectionString))
            using (var cmd = Command(conn, sql, args))
            {
                var table = new DataTable();
                // The table is filled before the using blocks close the connection, so the
                // returned DataTable stays usable afterwards.
                table.Load(cmd.ExecuteReader());
                return table;
            }
        }

        private static NpgsqlCommand Command(NpgsqlConnection conn, string sql, object[] args)
        {
            conn.Open();
            var cmd = new NpgsqlCommand(sql, conn);
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("p" + i, args[i]);
            return cmd;
        }
    }
}
