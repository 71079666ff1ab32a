/*
 * Opens one SQL Server connection from the first argument and, for the username in the second,
 * prints the school's information, the user's subscription, news feed and timetable, in that
 * order. Every fetch uses the same open connection, so they run one after another. The news and
 * timetable calls hand back their lists through .Result. The picture path prefixes are passed to
 * the fetchers as fixed strings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using UMS.Common;
using UMS.Data.Controllers;

namespace UMS.Example
{
    /// <summary>
    /// Prints what an app backend fetches for one user. Arguments: the connection string, the username.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With fewer than two arguments, indexing args throws IndexOutOfRangeException before
            // any connection is made.
            var connectionString = args[0];
            var username = args[1];
            // The using block closes the connection after the last line is printed, and also when
            // a fetch throws.
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                var info = SchoolInformation.GetSchoolInformation(connection, "/pictures/info/");
                // A null History prints an empty school name, while Departments and Educations
                // must be non-null to be enumerated.
                Console.WriteLine("School: " + (info.History == null ? "" : info.History.Description));
                foreach (var department in info.Departments)
                    Console.WriteLine("  Department: " + department.Name + ", " + department.City);
                foreach (var education in info.Educations)
                    Console.WriteLine("  Education: " + education.Name + " - " + education.Headline);

                var subscription = Settings.GetSubscription(connection, username);
                // A null subscription prints a fixed line instead of reading its three fields.
                Console.WriteLine(subscription == null ? "No subscription"
                    : "Subscription: news " + subscription.SubNews + ", timetable " + subscription.SubTimetable + ", " + subscription.SubTimetableHoursBefore + " hours before");

                foreach (var item in News.GetNewsFeed(connection, username, "/pictures/news/").Result)
                    Console.WriteLine("News: " + item.PublishStartDateTime.ToString("yyyy-MM-dd") + " " + item.Title);

                // TimeTableDLL is built from the connection string, not from the open connection,
                // and both user types are asked for.
                var options = new Timetable.ControlOptionsWrapper
                {
                    RecordTypes = new List<UserTypes> { UserTypes.Student, UserTypes.Teacher },
                    TimeTableDll = new TimeTableDLL.TimeTableDLL(connectionString),
                    ControlsOptions = new TimeTableDLL.ControlOptions()
                };
                foreach (var block in Timetable.GetRealTimetable(connection, username, options).Result)
                    Console.WriteLine("Timetable: " + block.Body + (block.AbsenceReason == null ? "" : " absent: " + block.AbsenceReason));
            }
        }
    }
}
