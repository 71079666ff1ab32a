/*
 * Tests the timetable data layer against a real database: the settings read, the per-user
 * timetable query over a one-day window, the body text of one block, and comment updates. AddBlock
 * seeds each block with one teacher and one student, linked by CPR. Every query takes its window
 * and record types from Options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using UMS.Common;
using UMS.Data.Controllers;
using UMS.Data.Models;
using Xunit;

namespace UMS.Data.Tests
{
    public class TimetableTests : IClassFixture<DatabaseFixture>
    {
        /// <summary>
        /// Every window starts here and runs one day.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2026, 1, 5, 8, 0, 0);
        private readonly DatabaseFixture db;

        public TimetableTests(DatabaseFixture db)
        {
            this.db = db;
        }

        /// <summary>
        /// The record types choose which of the user's roles are searched. The DLL gets the
        /// fixture's connection string.
        /// </summary>
        private Timetable.ControlOptionsWrapper Options(params UserTypes[] recordTypes)
        {
            return new Timetable.ControlOptionsWrapper
            {
                StartDateTime = Start,
                EndDateTime = Start.AddDays(1),
                RecordTypes = recordTypes.ToList(),
                TimeTableDll = new TimeTableDLL.TimeTableDLL(db.Server.ConnectionString),
                ControlsOptions = new TimeTableDLL.ControlOptions()
            };
        }

        /// <summary>
        /// Puts the block on admin server 1, with its id as title and 'Room 12' as room, then links
        /// one teacher and one student to it by CPR.
        /// </summary>
        private void AddBlock(string id, DateTime start, DateTime end, string teacherCpr, string studentCpr)
        {
            db.Execute(@"Insert Into SkemaBrikkerNewEntries (SkemaBegivenhed_ID, SkemaBrikkerAdminServers_ID, RealStartDateTime, RealEndDateTime, Title, Room)
Values (@id, 1, @start, @end, @id, 'Room 12');
Insert Into SkemaBrikker_Teachers Values (@id, 1, @teacher);
Insert Into SkemaBrikker_Students Values (@id, 1, @student)",
                new SqlParameter("@id", id), new SqlParameter("@start", start), new SqlParameter("@end", end),
                new SqlParameter("@teacher", teacherCpr), new SqlParameter("@student", studentCpr));
        }

        [Fact]
        public async Task GetTimetableSettings_ReadsTheFirstRow()
        {
            db.Execute("Insert Into WebSchemaSettings (StartWorkHour, EndWorkHour, SaturdayOffHour, SundayOffHour, StartupView, ScrollToOnHour, ShowTimeOnBlocks) Values (8, 16, 1, 0, 'week', 1, 0)");
            using (var connection = db.Open())
            {
                var settings = await Timetable.GetTimetableSettings(connection);
                // The hours come back as strings and the bit columns as booleans.
                Assert.Equal(new object[] { "8", "16", true, false, "week", true, false },
                    new object[] { settings.StartWorkHour, settings.EndWorkHour, settings.SaturdayOffHour, settings.SundayOffHour, settings.StartupView, settings.ScrollToOnHour, settings.ShowTimeOnBlocks });
            }
        }

        [Fact]
        public async Task GetRealTimetable_GivesTheUsersBlocksInTheWindowOnce_WithAllowedAbsenceReasons()
        {
            // tina has CPR 0101 and ole has 0202, so blocks are matched to these users through
            // CPR.
            db.Execute("Insert Into Students (SLI_ID, StudieNr, CPR) Values (7, 'tina', '0101'), (8, 'ole', '0202')");
            // "edges" fills the window exactly and has tina as both teacher and student.
            AddBlock("edges", Start, Start.AddDays(1), "0101", "0101");
            AddBlock("absent", Start.AddHours(2), Start.AddHours(3), "0202", "0101");
            // "late" ends one minute past the window's end, so it is left out. "other" involves
            // only ole, so it is left out too.
            AddBlock("late", Start.AddHours(23), Start.AddDays(1).AddMinutes(1), "0101", "0101");
            AddBlock("other", Start.AddHours(2), Start.AddHours(3), "0202", "0202");
            db.Execute("Insert Into Absence_Registrations (SLI_ID, SkemaBegivenhed_ID, RegistrationDate, Absence, Reason) Values (7, 'absent', @date, 1, 'Sick')",
                new SqlParameter("@date", Start));
            db.Execute("Insert Into Absence_UserSettings (UserName, AllowReason) Values ('tina', 1)");
            using (var connection = db.Open())
            {
                var blocks = await Timetable.GetRealTimetable(connection, "tina", Options(UserTypes.Teacher, UserTypes.Student));
                // "edges" appears once even though tina matches it in both roles, and the expected
                // order is edges then absent.
                Assert.Equal(new[] { "edges", "absent" }, blocks.Select(b => b.TimetableId));
                // With AllowReason set for tina, the reason from the absence registration is
                // attached to the matching block. "edges" has no registration, so its reason is
                // null.
                Assert.Equal(new string[] { null, "Sick" }, blocks.Select(b => b.AbsenceReason));

                db.Execute("Update Absence_UserSettings Set AllowReason = 0");
                // With only Student asked, both blocks still match, since tina is the student on
                // each. With AllowReason cleared, the reasons are dropped.
                blocks = await Timetable.GetRealTimetable(connection, "tina", Options(UserTypes.Student));
                Assert.Equal(2, blocks.Count);
                Assert.All(blocks, b => Assert.Null(b.AbsenceReason));

                // An unknown user gives an empty list, not an error.
                Assert.Empty(await Timetable.GetRealTimetable(connection, "nobody", Options(UserTypes.Student)));
                // xUnit's ThrowsAsync needs the exact type, so these calls must throw plain
                // Exception and not a subclass.
                var noUser = await Assert.ThrowsAsync<Exception>(() => Timetable.GetRealTimetable(connection, " ", Options(UserTypes.Student)));
                Assert.StartsWith("InternalError", noUser.Message);
                var noTypes = await Assert.ThrowsAsync<Exception>(() => Timetable.GetRealTimetable(connection, "tina", Options()));
                Assert.Equal("InternalErrorRecordTypes is empty", noTypes.Message);
            }
        }

        [Fact]
        public async Task GetBodyTimetableAndUpdateComment_WorkOnOneBlock()
        {
            // The apostrophe in the id checks that the id reaches the query as a value.
            AddBlock("maths'1", Start, Start.AddHours(1), "0303", "0404");
            // This call needs no open connection and no record types, only the DLL in the options.
            Assert.Contains("Room 12", Timetable.GetBodyTimetable(Options(), 1, "maths'1"));

            using (var connection = db.Open())
            {
                var item = new TimetableItem { TimetableId = "maths'1", AdminServerId = 1, UmsComment = "Bring a pen " };
                // The trailing space is trimmed before saving.
                await Timetable.UpdateComment(connection, item);
                Assert.Equal("Bring a pen", Comment(connection));
                item.UmsComment = "See https://example.org/a?b=1 now";
                await Timetable.UpdateComment(connection, item);
                // A bare URL is stored wrapped in an anchor whose href and text are both the URL.
                Assert.Equal("See <a href=\"https://example.org/a?b=1\">https://example.org/a?b=1</a> now", Comment(connection));
                // Whitespace alone stores NULL rather than an empty string.
                item.UmsComment = "  ";
                await Timetable.UpdateComment(connection, item);
                // This reads the value directly because the Comment helper's cast to string would
                // fail on DBNull.
                Assert.Equal(DBNull.Value, new SqlCommand("Select Comments From TimeTableBlocks_AddonInfo", connection).ExecuteScalar());
            }
        }

        /// <summary>
        /// Reads the first row of the whole table with no filter, so it relies on this block being
        /// the table's only entry.
        /// </summary>
        private static string Comment(SqlConnection connection)
        {
            return (string)new SqlCommand("Select Comments From TimeTableBlocks_AddonInfo", connection).ExecuteScalar();
        }
    }
}
