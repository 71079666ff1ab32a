// Stand-in for the maker's timetable DLL, which can't be had. It reads the timetable tables of
// the same database (SkemaBrikkerNewEntries and the tables joined to it) and renders a small
// HTML body per block.
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Data.SqlClient;
using UMS.Common;
using UMS.Data.Models;

namespace TimeTableDLL
{
    public class ControlOptions
    {
    }

    public class TimeTableDLL
    {
        private readonly string connectionString;

        public TimeTableDLL(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// The blocks that match the caller's WHERE fragment, ordered by start time. The fragment is
        /// appended as it is, so it may name the table joined for the object type.
        /// </summary>
        public List<TimetableItem> TimeTable(ObjectTypes objectType, string appendWhere, string appendOrderBy, LanguageTypes language, bool withBody, ControlOptions options)
        {
            var sql = @"
Select SkemaBrikkerNewEntries.SkemaBegivenhed_ID, SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID
, RealStartDateTime, RealEndDateTime, Title, Room, TimeTableBlocks_AddonInfo.Comments
From SkemaBrikkerNewEntries
";
            if (objectType == ObjectTypes.Teachers || objectType == ObjectTypes.Students)
            {
                var table = objectType == ObjectTypes.Teachers ? "SkemaBrikker_Teachers" : "SkemaBrikker_Students";
                sql += "Join " + table + " On " + table + ".SkemaBegivenhed_ID = SkemaBrikkerNewEntries.SkemaBegivenhed_ID"
                    + " And " + table + ".SkemaBrikkerAdminServers_ID = SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID\r\n";
            }
            sql += @"Left Join TimeTableBlocks_AddonInfo On TimeTableBlocks_AddonInfo.SkemaBegivenhed_ID = SkemaBrikkerNewEntries.SkemaBegivenhed_ID
And TimeTableBlocks_AddonInfo.SkemaBrikkerAdminServers_ID = SkemaBrikkerNewEntries.SkemaBrikkerAdminServers_ID
Where " + appendWhere + @"
Order By RealStartDateTime";

            var result = new List<TimetableItem>();
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                using (var cmd = new SqlCommand(sql, connection))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var start = (DateTime)reader["RealStartDateTime"];
                        var end = (DateTime)reader["RealEndDateTime"];
                        result.Add(new TimetableItem
                        {
                            TimetableId = reader["SkemaBegivenhed_ID"].ToString(),
                            AdminServerId = (int)reader["SkemaBrikkerAdminServers_ID"],
                            UmsComment = reader["Comments"] as string,
                            Body = withBody
                                ? "<div class=\"block\"><span class=\"time\">" + start.ToString("dd-MM-yyyy HH:mm") + " - " + end.ToString("HH:mm")
                                  + "</span> <b>" + WebUtility.HtmlEncode(reader["Title"].ToString()) + "</b> <span class=\"room\">"
                                  + WebUtility.HtmlEncode(reader["Room"].ToString()) + "</span></div>"
                                : null
                        });
                    }
                }
            }
            return result;
        }
    }
}
