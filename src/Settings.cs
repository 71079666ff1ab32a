/*
 * Reads and writes a user's app notification subscriptions, and reads the app's theme colors and
 * images from AppSettings. Each operation runs one command on a connection the caller supplies. A
 * subscription is saved by an update followed by a conditional insert in a single batch. Image
 * reads can skip the image bytes when the stored image is older than a time the caller passes in.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using UMS.Data.Models.App;
using UMS.Data.Models.Settings;

namespace UMS.Data.Controllers
{
    public static class Settings
    {
        /// <summary>
        /// Sends all five subscription values in one round trip. The UPDATE runs first, and only
        /// when it touched no row does the INSERT create the user's row with the same values. Every
        /// field is written, so the caller must send a complete set rather than just the changed
        /// values.
        /// </summary>
        public static void UpdateSubscription(DbConnection connection, string username, UpdateSubscriptionCommand command)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = @"
UPDATE SubScriptions
SET 
	AppSubNews = @SubNews, 
	AppSubGrades = @SubGrades, 
	AppSubTimeTable = @SubTimetable, 
	AppSubTimeTableChanges = @SubTimetableChanges, 
	AppSubTimeTableHoursBefore = @SubTimetableHoursBefore
WHERE
UserName = @username;

If @@ROWCOUNT = 0
	Insert Into SubScriptions (UserName, AppSubNews, AppSubGrades, AppSubTimeTable, AppSubTimeTableChanges, AppSubTimeTableHoursBefore)
	Values (@username, @SubNews, @SubGrades, @SubTimetable, @SubTimetableChanges, @SubTimetableHoursBefore)
";

            cmd.Parameters.Add(new SqlParameter { ParameterName = "@SubNews", Value = command.SubNews, SqlDbType = System.Data.SqlDbType.Bit });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@SubGrades", Value = command.SubGrades, SqlDbType = System.Data.SqlDbType.Bit });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@SubTimetable", Value = command.SubTimetable, SqlDbType = System.Data.SqlDbType.Bit });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@SubTimetableChanges", Value = command.SubTimetableChanges, SqlDbType = System.Data.SqlDbType.Bit });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@SubTimetableHoursBefore", Value = command.SubTimetableHoursBefore, SqlDbType = System.Data.SqlDbType.Int });
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@username", Value = username, SqlDbType = System.Data.SqlDbType.NVarChar });

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null when the user lacks either an AppTokens row or a SubScriptions row, because
        /// the inner join drops the user in both cases. Null columns in an existing row default to
        /// false, and HoursBefore defaults to 1.
        /// </summary>
        public static UpdateSubscriptionCommand GetSubscription(DbConnection connection, string username)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = @"
Select IsNull(SubScriptions.AppSubGrades, 'False') As AppSubGrades
, IsNull(SubScriptions.AppSubNews, 'False') As AppSubNews
, IsNull(SubScriptions.AppSubTimeTable, 'False') As AppSubTimeTable
, IsNull(SubScriptions.AppSubTimeTableChanges, 'False') As AppSubTimeTableChanges
, IsNull(SubScriptions.AppSubTimeTableHoursBefore, 1) As AppSubTimeTableHoursBefore
From AppTokens
Join SubScriptions On SubScriptions.UserName = AppTokens.UserName
Where
AppTokens.UserName = @username
";
            cmd.Parameters.Add(new SqlParameter { ParameterName = "@username", Value = username, SqlDbType = System.Data.SqlDbType.NVarChar });

            // Several token rows for one user would give several joined rows; only the first one
            // is read.
            var reader = cmd.ExecuteReader();
            if (!reader.HasRows)
            {
                reader.Close();
                return null;
            }
            reader.Read();

            var res = new UpdateSubscriptionCommand();
            // These casts depend on the IsNull defaults in the query, which keep DBNull out of
            // every column.
            res.SubNews = (bool)reader["AppSubNews"];
            res.SubTimetable = (bool)reader["AppSubTimeTable"];
            res.SubTimetableChanges = (bool)reader["AppSubTimeTableChanges"];
            res.SubTimetableHoursBefore = (int)reader["AppSubTimeTableHoursBefore"];
            res.SubGrades = (bool)reader["AppSubGrades"];

            reader.Close();

            return res;        
        }

        /// <summary>
        /// Henter tema farverne til programmet fra databasen.
        /// </summary>
        /// <returns>AppTheme</returns>
        public static AppTheme GetAppColors(DbConnection connection, int webSettingsId)
        {
            // Follows the web settings row to its AppSettings row. Null means no match, and a null
            // color column would make the string cast throw.
            var cmd = connection.CreateCommand();
            cmd.CommandText = @"
SELECT Top 1 PrimaryColor, SecondaryColor
FROM AppSettings
WHERE
ID IN (SELECT AppSettings_ID From UMSWebGeneralSettings WHERE ID = @webSettingsId)
";
            // This SqlParameter constructor infers the parameter type from the int value.
            cmd.Parameters.Add(new SqlParameter("@webSettingsId", webSettingsId));
            var reader = cmd.ExecuteReader();
            if (!reader.HasRows)
            {
                reader.Close();
                return null;
            }
           
            reader.Read();          
            var primaryColor = (string)reader["PrimaryColor"];
            var secondaryColor = (string)reader["SecondaryColor"];
            reader.Close();

            return new AppTheme { ColorPrimary = primaryColor, ColorSecondary = secondaryColor};
        }

        /// <summary>
        /// GetImage turns a member into the column name it selects via
        /// EnumHelper.GetEnumDescription, so that result must name a column of AppSettings.
        /// </summary>
        public enum ImageResource
        {
            [Description("Logo")]
            Logo,
            [Description("LoginBackground")]
            LoginBackground,
            [Description("MenuBackground")]
            MenuBackground
        }

        /// <summary>
        /// FoundImage false means there is no settings row or the image column is null. FoundImage
        /// true with HasChanged false means the caller's copy is still current, and Image stays
        /// null.
        /// </summary>
        public class GetImageResult
        {
            public bool FoundImage { get; set; }
            public bool HasChanged { get; set; }
            public byte[] Image { get; set; }
        }

        /// <summary>
        /// The column name is spliced into the SQL text because parameters cannot name columns.
        /// </summary>
        public static GetImageResult GetImage(DbConnection connection, int webSettingsId, ImageResource image, DateTime? lastChanged)
        {
            var dbColumnName = EnumHelper.GetEnumDescription(image);
            var cmd = connection.CreateCommand();
            cmd.CommandText = @"
SELECT Top 1 LastChanged, " + dbColumnName + @"
FROM AppSettings
WHERE
ID IN (SELECT AppSettings_ID From UMSWebGeneralSettings WHERE ID = @webSettingsId)
";
            cmd.Parameters.Add(new SqlParameter("@webSettingsId", webSettingsId));
            var reader = cmd.ExecuteReader();
            if (!reader.HasRows)
            {
                reader.Close();
                return new GetImageResult { FoundImage = false };
            }
           
            reader.Read();

            // Compares against lastChanged converted to UTC. If the stored time is 10:00 UTC and
            // lastChanged is 11:00 UTC, the result is HasChanged false with no bytes. A stored
            // 12:00, or an equal time, returns the image. LastChanged must be a datetimeoffset
            // column to satisfy the cast.
            if (lastChanged.HasValue)
            {
                var changedTime = (DateTimeOffset) reader["LastChanged"];
                if (changedTime < lastChanged.Value.ToUniversalTime())
                {
                    reader.Close();
                    return new GetImageResult { FoundImage = true, HasChanged = false };
                }
            }

            var img = reader[dbColumnName];
            // A null image column counts as not found, even after a newer LastChanged was seen.
            if (img == DBNull.Value)
            {
                reader.Close();
                return new GetImageResult { FoundImage = false };
            }

            reader.Close();
            return new GetImageResult { FoundImage = true, HasChanged = true, Image = (Byte[])img};
        }
    }
}
