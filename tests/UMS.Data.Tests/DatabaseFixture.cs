/*
 * Gives each test class one database built from the schema script next to the test binaries. Open
 * hands out an opened connection that the caller must dispose, Execute seeds rows over its own
 * short-lived connection, and disposing the fixture shuts the server down.
 */
using System;
using System.IO;
using Microsoft.Data.SqlClient;
using SqlServerStandIn;

namespace UMS.Data.Tests
{
    /// <summary>
    /// A SQL Server stand-in on a free port with src/Schema.sql, one per test class.
    /// </summary>
    public class DatabaseFixture : IDisposable
    {
        public readonly TdsServer Server = new TdsServer(0, Path.Combine(AppContext.BaseDirectory, "Schema.sql"));

        public SqlConnection Open()
        {
            var connection = new SqlConnection(Server.ConnectionString);
            connection.Open();
            return connection;
        }

        public void Execute(string sql, params SqlParameter[] parameters)
        {
            using (var connection = Open())
            using (var cmd = new SqlCommand(sql, connection))
            {
                cmd.Parameters.AddRange(parameters);
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
