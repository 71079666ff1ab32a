/*
 * Records a sick registration made from the app as one row in Sick_Employee_Registrations.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace UMS.Data.Controllers
{
    public class SickEmployee
    {
        /// <summary>
        /// Inserts the row with status 1 and the id of the Sick_Employee_Systems row described as
        /// 'App'; if no such row exists, systems_id is null. sli_id is a string bound as an Int, so
        /// it must hold a number. Dates are sent as yyyy-MM-dd text, which drops the time of day.
        /// </summary>
        public static void CreateSick(DbConnection conn, string sli_id, DateTime startDate, DateTime endDate, string message, bool sickChild)
        {
            DbCommand cmd = conn.CreateCommand();

            cmd.CommandText = @"
INSERT INTO Sick_Employee_Registrations (sli_id, systems_id, startdate, message, enddate, status, sickchild)
VALUES (@SLI_ID, (SELECT TOP 1 id FROM Sick_Employee_Systems where[Description] = 'App'), @startDate, @message, @endDate, 1, @sickChild)
";
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@SLI_ID", Value = sli_id, SqlDbType = SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@startDate", Value = startDate.ToString("yyyy-MM-dd"), SqlDbType = SqlDbType.DateTime });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@endDate", Value = string.IsNullOrWhiteSpace(endDate.ToString()) ? "NULL" : endDate.ToString("yyyy-MM-dd"), SqlDbType = SqlDbType.DateTime });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@message", Value = message, SqlDbType = SqlDbType.NVarChar } );
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@sickChild", Value = sickChild, SqlDbType = SqlDbType.Bit });

            cmd.ExecuteNonQuery();
        }
    }
}
