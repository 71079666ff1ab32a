/*
 * Serves timetable data for the app: display settings, a user's blocks for a date range, the HTML
 * body of one block, and saving a comment on a block. Block queries go through the TimeTableDLL
 * instance in ControlOptionsWrapper, which receives a WHERE fragment built here rather than a
 * command to run. GetRealTimetable maps the username to a CPR, runs one DLL query per record type,
 * and then copies absence reasons onto the matching blocks. The wrapper must carry the DLL and its
 * control options, or the methods throw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using UMSTimetableItem = UMS.Data.Models.TimetableItem;
using UMS.Common;
using UMS.Data.Models;

// ReSharper disable InconsistentNaming

namespace UMS.Data.Controllers
{
    public static class Timetable
    {
        /// <summary>
        /// Holds everything the TimeTableDLL calls need. The default window runs from one month
        /// before to three months after local now, fixed when the wrapper is created, not when it
        /// is used.
        /// </summary>
        public class ControlOptionsWrapper
        {
            public DateTime StartDateTime = DateTime.Now.AddMonths(-1);
            public DateTime EndDateTime = DateTime.Now.AddMonths(3);

            public List<UserTypes> RecordTypes;
            public LanguageTypes Language;

            public TimeTableDLL.TimeTableDLL TimeTableDll;
            public TimeTableDLL.ControlOptions ControlsOptions;
        }
        
        /// <summary>
        /// Fetch Timetable settings from WebSchemaSettings.
        /// </summary>
        public static async Task<TimetableSettings> GetTimetableSettings(DbConnection conn)
        {
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = "Select * From WebSchemaSettings";

            // Only the first row of WebSchemaSettings is used, and the table must have at least
            // one row. The bool columns must be non-null for the casts to succeed.
            DbDataReader reader = await cmd.ExecuteReaderAsync();
            reader.Read();

            TimetableSettings timetableSettings = new TimetableSettings();

            timetableSettings.StartWorkHour = reader["StartWorkHour"].ToString();
            timetableSettings.EndWorkHour = reader["EndWorkHour"].ToString();
            timetableSettings.SaturdayOffHour = (bool)reader["SaturdayOffHour"];
            timetableSettings.SundayOffHour = (bool)reader["SundayOffHour"];
            timetableSettings.StartupView = reader["StartupView"].ToString();
            timetableSettings.ScrollToOnHour = (bool)reader["ScrollToOnHour"];
            timetableSettings.ShowTimeOnBlocks = (bool)reader["ShowTimeOnBlocks"];

            reader.Close();

            return timetableSettings;
        }

        /// <summary>
        /// Fetch CPR af for user from students.
        /// Uses username for given user.
        /// </summary>
        private static async Task<String> FetchCprForUser(DbConnection conn, String username)
        {
            DbCommand cmd = conn.CreateCommand();
            // Matches the username against StudieNr. An empty string result means no student was
            // found.
            cmd.CommandText = "Select Top 1 CPR From Students Where (StudieNr = @username)";

            cmd.Parameters.Add(new SqlParameter { ParameterName = "@username", Value = username, SqlDbType = SqlDbType.NVarChar });

            DbDataReader reader = await cmd.ExecuteReaderAsync();

            if (!reader.HasRows)
            {
                //Bruger ikke fundet
                reader.Close();
                return "";
            }
            reader.Read();

            string cpr = reader["CPR"].ToString();

            reader.Close();
            return cpr;
        }

        /// <summary>
        /// Fetch Timetable blocks for the period given in the options.
        /// Uses username to find the given user.
        /// </summary>
        public static async Task<List<UMSTimetableItem>> GetRealTimetable(DbConnection conn, string username, ControlOptionsWrapper controlOptionsWrapper, bool getAbsenceData = true)
        {
            // All checks run before any query, and each message is prefixed with the internal
            // error code.
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new Exception(UMSExceptionCode.InternalError + "Username is null or empty");
            }

            if (controlOptionsWrapper == null)
            {
                throw new Exception(UMSExceptionCode.InternalError + "controlOptionsWrapper is null");
            }

            if (controlOptionsWrapper.TimeTableDll == null)
            {
                throw new Exception(UMSExceptionCode.InternalError + "TimeTableDll is null");
            }

            if (controlOptionsWrapper.ControlsOptions == null)
            {
                throw new Exception(UMSExceptionCode.InternalError + "Options is null");
            }

            if (controlOptionsWrapper.RecordTypes == null || controlOptionsWrapper.RecordTypes.Count == 0)
            {
                throw new Exception(UMSExceptionCode.InternalError + "RecordTypes is empty");
            }
            
            List<UMSTimetableItem> timetableList = new List<UMSTimetableItem>();

            // The CPR always comes from Students, even for teacher record types, so a user without
            // a Students row gets an empty list.
            string cpr = await FetchCprForUser(conn, username);

            if (string.IsNullOrWhiteSpace(cpr))
                return timetableList;

            // Single quotes are doubled because the CPR is written into the SQL text inside
            // quotes.
            var escapedCpr = cpr.Replace("'", "''");

            // The command object only holds the text: its CommandText is rebuilt for each record
            // type and passed to the DLL, and it is never executed here.
            DbCommand cmd = conn.CreateCommand();
            for (int i = 0; i < controlOptionsWrapper.RecordTypes.Count; i++)
            {
                var type = controlOptionsWrapper.RecordTypes[i];
                // Uses SQL Server style 105 (dd-mm-yyyy) to match the dd-MM-yyyy format string.
                // Only blocks that start on or after StartDateTime and end on or before
                // EndDateTime are included, so a block crossing either edge is left out. The
                // trailing "And " lets the CPR condition be appended.
                cmd.CommandText = "    (RealStartDateTime >= Convert(datetime,'" + controlOptionsWrapper.StartDateTime.ToString("dd-MM-yyyy HH:mm:ss") + "', 105)) And\r\n" +
                                        "                                        (RealEndDateTime <= Convert(datetime,'" + controlOptionsWrapper.EndDateTime.ToString("dd-MM-yyyy HH:mm:ss") + "', 105)) And ";

                ObjectTypes objectType = ObjectTypes.Teachers;
                // Every record type other than Teacher is queried as a student.
                switch (type)
                {
                    case UserTypes.Teacher:
                        cmd.CommandText = cmd.CommandText + "(SkemaBrikker_Teachers.CPR = '" + escapedCpr + "')";
                        objectType = ObjectTypes.Teachers;
                        break;
                    case UserTypes.Student:
                        cmd.CommandText = cmd.CommandText + "(SkemaBrikker_Students.CPR = '" + escapedCpr + "')";
                        objectType = ObjectTypes.Students;
                        break;
                    default:
                        cmd.CommandText = cmd.CommandText + "(SkemaBrikker_Students.CPR = '" + escapedCpr + "')";
                        objectType = ObjectTypes.Students;
                        break;
                }
                var timetable = controlOptionsWrapper.TimeTableDll.TimeTable(objectType, cmd.CommandText, "", controlOptionsWrapper.Language, true, controlOptionsWrapper.ControlsOptions);
                if(timetable != null)
                    timetableList.AddRange(timetable);
            }

            // With two or more record types, the same block can come back twice. Distinct removes
            // duplicates as far as the item type's own equality allows.
            if (controlOptionsWrapper.RecordTypes.Count > 1)
            {
                timetableList = timetableList.Distinct().ToList();
            }

            // Reasons are added only when the user's absence setting allows them and the caller
            // asked for them. Each absence with a non-empty reason is copied onto the first block
            // with the same TimetableId, and absences with no matching block are dropped.
            var allowAbsenceReason = Absence.Settings.GetAllowReason(conn, username);
            if (allowAbsenceReason)
            {
                if (getAbsenceData)
                {
                    var controlOptions = new Absence.ControlOptions();
                    var absences = (await Absence.Statistics.GetAbsenceTimetable(conn, controlOptions, username)).Where(x => !string.IsNullOrEmpty(x.AbsenceReason)).ToList();
                    foreach (var item in absences)
                    {
                        var timeTableItem = timetableList.FirstOrDefault(x => x.TimetableId == item.TimetableId);
                        if (timeTableItem != null)
                        {
                            timeTableItem.AbsenceReason = item.AbsenceReason;
                        }
                    }
                }
            }
            return timetableList;
        }

        /// <summary>
        /// Fetch Html Timetable block for details.
        /// </summary>
        public static string GetBodyTimetable(ControlOptionsWrapper controlOptionsWrapper, int TimetableAdminserverID, string TimeTableBlockID)
        {
            if (controlOptionsWrapper == null)
            {
                throw new Exception(UMSExceptionCode.InternalError + "controlOptionsWrapper is null");
            }

            if (controlOptionsWrapper.TimeTableDll == null)
            {
                throw new Exception(UMSExceptionCode.InternalError + "TimeTableDll is null");
            }

            if (controlOptionsWrapper.ControlsOptions == null)
            {
                throw new Exception(UMSExceptionCode.InternalError + "Options is null");
            }

            // The block id is placed in quotes with its single quotes doubled. The admin server id
            // is an int and is written unquoted.
            string appendwhere = string.Format(@"
SkemaBrikkerNewEntries.SkemaBegivenhed_ID = '{0}'
And SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID = {1}
", TimeTableBlockID.Replace("'", "''"), TimetableAdminserverID);

            // First throws when the DLL returns no block for the two ids.
            return controlOptionsWrapper.TimeTableDll.TimeTable(ObjectTypes.SchoolTimetable, appendwhere, "", controlOptionsWrapper.Language, true, controlOptionsWrapper.ControlsOptions).First().Body;           
        }

        /// <summary>
        /// Update the timetable comment in UMS.
        /// </summary>
        public static async Task UpdateComment(DbConnection conn, UMSTimetableItem item)
        {
            // Updates the comment on the block's row, and inserts a new row with the same values
            // when none exists yet.
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
UPDATE TimeTableBlocks_AddonInfo
SET Comments = @commentString
WHERE SkemaBrikkerAdminServers_ID = @timeTableAdminServerId AND SkemaBegivenhed_ID = @timetableBlockId
IF @@ROWCOUNT = 0
INSERT INTO TimeTableBlocks_AddonInfo
(Comments, SkemaBrikkerAdminServers_ID, SkemaBegivenhed_ID)
VALUES
(@commentString, @timeTableAdminServerId, @timetableBlockId)
";

            // A blank comment is stored as NULL, which clears any existing comment. Otherwise the
            // text is passed through ConvertLinksToHref and trimmed before saving.
            object comment = !string.IsNullOrWhiteSpace(item.UmsComment)
                ? (object)GlobalUMSVariables.ConvertLinksToHref(item.UmsComment).Trim()
                : DBNull.Value;

            cmd.Parameters.Add(new SqlParameter { ParameterName = "@commentString", Value = comment, SqlDbType = SqlDbType.NVarChar });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@timetableBlockId", Value = item.TimetableId, SqlDbType = SqlDbType.NVarChar });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@timeTableAdminServerId", Value = item.AdminServerId, SqlDbType = SqlDbType.Int });

            await cmd.ExecuteNonQueryAsync();
        }
    }
}
