/*
 * Helpers that run SQL on a DbConnection the caller has opened. ReadToModel maps each row of one
 * result set, through a function the caller supplies, into a list. FillDataSet reads every result
 * set of an already prepared command into a DataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace UMS.Data
{
    public static class SqlHandler
    {
        public static int CommandTimeout = 300;

        public static List<T> ReadToModel<T>(DbConnection connection, string sql, IEnumerable<SqlParameter> parameters, Func<DbDataReader, T> map)
        {
            // The short overload fixes the command timeout at 30 seconds.
            return ReadToModel(connection, sql, parameters, 30, map);
        }

        public static List<T> ReadToModel<T>(DbConnection connection, string sql, IEnumerable<SqlParameter> parameters, int timeout, Func<DbDataReader, T> map)
        {
            var result = new List<T>();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.CommandTimeout = timeout;
                // An empty parameters sequence runs the SQL with no parameters; a null one throws
                // on the foreach.
                foreach (var parameter in parameters)
                {
                    cmd.Parameters.Add(parameter);
                }
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // map gets the reader already positioned on the current row; calling Read
                        // inside map would skip rows.
                        result.Add(map(reader));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Every result set of the command, as tables 0, 1, 2 … of one DataSet.
        /// </summary>
        public static DataSet FillDataSet(DbCommand command)
        {
            // The reader is disposed only after ReadAll has consumed every result set.
            using (var reader = command.ExecuteReader())
            {
                return ReadAll(reader);
            }
        }

        public static async Task<DataSet> FillDataSetAsync(DbCommand command)
        {
            using (var reader = await command.ExecuteReaderAsync())
            {
                return ReadAll(reader);
            }
        }

        private static DataSet ReadAll(DbDataReader reader)
        {
            var ds = new DataSet();
            // DataTable.Load moves the reader on to the next result set, and closes it after the last.
            while (!reader.IsClosed)
            {
                var table = new DataTable();
                // For a batch of two Selects, this gives Tables[0] and Tables[1] in the order the
                // server sends them.
                table.Load(reader);
                ds.Tables.Add(table);
            }
            return ds;
        }
    }
}
