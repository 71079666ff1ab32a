/*
 * Reads absence data for one user through a DbConnection the caller has already opened, binding
 * the username as an NVarChar parameter. Settings tells whether absence reasons may be shown.
 * Statistics lists the user's absence registrations as TimetableItem objects that hold only the
 * timetable event id and the reason, matching the username against Students.StudieNr through the
 * SLI_ID join.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using UMS.Data.Models;

namespace UMS.Data.Controllers.Absence
{
    public class ControlOptions
    {
    }

    public static class Settings
    {
        /// <summary>
        /// Whether absence reasons are shown to the user; false when the user has no setting row.
        /// </summary>
        public static bool GetAllowReason(DbConnection connection, string username)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = "Select Top 1 AllowReason From Absence_UserSettings Where UserName = @username";
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@username", Value = username, SqlDbType = SqlDbType.NVarChar });
            // ExecuteScalar gives null when there is no row and DBNull for a NULL column, and
            // neither is a bool, so both fall back to false.
            return cmd.ExecuteScalar() as bool? ?? false;
        }
    }

    public static class Statistics
    {
        /// <summary>
        /// The user's absence registrations, one item per timetable block.
        /// </summary>
        public static async Task<List<TimetableItem>> GetAbsenceTimetable(DbConnection connection, ControlOptions options, string username)
        {
            var cmd = connection.CreateCommand();
            // Distinct drops repeated (event, reason) pairs, so a block registered twice with the
            // same reason gives one item, while the same event with two different reasons still
            // gives two.
            cmd.CommandText = @"
Select Distinct Absence_Registrations.SkemaBegivenhed_ID, Absence_Registrations.Reason
From Absence_Registrations
Join Students On Students.SLI_ID = Absence_Registrations.SLI_ID
Where Students.StudieNr = @username
";
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@username", Value = username, SqlDbType = SqlDbType.NVarChar });
            var result = new List<TimetableItem>();
            using (var reader = await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    result.Add(new TimetableItem
                    {
                        TimetableId = reader["SkemaBegivenhed_ID"].ToString(),
                        AbsenceReason = reader["Reason"] as string
                    });
                }
            }
            return result;
        }
    }
}
