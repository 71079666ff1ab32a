/*
 * Tests the absence warning service. Settings rows keyed by report entry and value name fill its
 * options, and the seeded students are then split into those to warn for high absence and those to
 * warn for continuous absence. Marking students as messaged writes log rows that read back through
 * the SMS log and per-student queries.
 */
using System;
using System.Linq;
using Microsoft.Data.SqlClient;
using UMS.Common;
using UMS.Common.SMS;
using UMS.Data.Controllers.Absence;
using UMS.Data.Models.Absence;
using Xunit;

namespace UMS.Data.Tests
{
    public class RetensionSettingsTests : IClassFixture<DatabaseFixture>
    {
        private readonly DatabaseFixture db;

        public RetensionSettingsTests(DatabaseFixture db)
        {
            this.db = db;
        }

        [Fact]
        public void FillWarningReports_SetsTheNamedSettingsOfBothReports()
        {
            db.Execute(@"Insert Into Absence_WarningReportSettings (AbsenceWarningReportEntryID, ValueName, ValueType, Value) Values
(1, 'Enabled', 'bit', '1'), (1, 'DaysBack', 'int', '10'), (2, 'ContinuousDays', 'int', '4'), (2, 'NoSuchSetting', 'int', '9'), (3, 'DaysBack', 'int', '99')");
            // The service is given the fixture's Open so it can make its own connections, while
            // FillWarningReports reads the settings over the connection passed in.
            var service = new RetensionMessageService(db.Open);
            service.FillWarningReports(db.Open());

            // Values with no row keep their defaults, so continuous Enabled stays false and its
            // DaysBack stays 30. The unknown name and the entry 3 row change nothing.
            Assert.True(service.options.HighAbsenceSettings.Enabled);
            Assert.Equal(10, service.options.HighAbsenceSettings.DaysBack);
            Assert.False(service.options.ContinousAbsenceSettings.Enabled);
            Assert.Equal(4, service.options.ContinousAbsenceSettings.ContinuousDays);
            Assert.Equal(30, service.options.ContinousAbsenceSettings.DaysBack);
            // This database has no students, so the list is empty, and a report id with no named
            // case throws.
            Assert.Empty(service.GetStudentsForReport(AbsenceWarningReportEntryID.ContinuousAbsencewWarning));
            Assert.Throws<ArgumentException>(() => service.GetStudentsForReport((AbsenceWarningReportEntryID)9));
        }
    }

    /// <summary>
    /// Students 1 to 5: anna absent three days running; bo the same, with a reason; carl the same,
    /// with no mobile number; dan the same, warned of high absence yesterday; eva absent three days
    /// apart.
    /// </summary>
    public class AbsenceFixture : DatabaseFixture
    {
        public AbsenceFixture()
        {
            // SLI 1 has two student rows, one with an empty mobile number, plus a per-user
            // language row, and the school default is Danish. The log row marks SLI 4 as warned
            // for entry 1 yesterday.
            Execute(@"
Insert Into UMSWebGeneralSettings (Language) Values ('Danish');
Insert Into Students (SLI_ID, FullName, StudieNr, UserDomain, MobilePhone) Values
(1, 'Anna', 'anna', 'school', '1111'), (1, 'Anna', 'anna', 'school', ''), (2, 'Bo', 'bo', 'school', '2222'),
(3, 'Carl', 'carl', 'school', ''), (4, 'Dan', 'dan', 'school', '4444'), (5, 'Eva', 'eva', 'school', '5555');
Insert Into ActivitiesSMSPhoneNumbers (UserName, Language) Values ('anna', 1);
Insert Into Absence_WarningReportSettings (AbsenceWarningReportEntryID, ValueName, ValueType, Value) Values
(1, 'Enabled', 'bit', '1'), (1, 'Limit', 'float', '2'), (2, 'Enabled', 'bit', '1'), (2, 'MustHaveNoReason', 'bit', '0');
Insert Into Absence_Reports_SMSLog (SLI_ID, SentDate, EntryType, EntryID) Values (4, @yesterday, 1, 1)",
                new SqlParameter("@yesterday", DateTimeOffset.Now.AddDays(-1)));
            // Each pair is an SLI and a count of days before today, and every registration is at
            // 9:00. Only SLI 2 gets a reason, and SLI 5's absences at 0, 2 and 4 days never run in
            // a row.
            foreach (var absence in new[] { "1:1", "1:2", "1:3", "2:1", "2:2", "2:3", "3:1", "3:2", "3:3", "4:1", "4:2", "4:3", "5:0", "5:2", "5:4" })
            {
                var parts = absence.Split(':');
                Execute("Insert Into Absence_Registrations (SLI_ID, SkemaBegivenhed_ID, RegistrationDate, Absence, Reason) Values (@sli, 'b', @date, 1, @reason)",
                    new SqlParameter("@sli", int.Parse(parts[0])), new SqlParameter("@date", DateTime.Today.AddDays(-int.Parse(parts[1])).AddHours(9)),
                    new SqlParameter("@reason", parts[0] == "2" ? (object)"Sick" : DBNull.Value));
            }
        }
    }

    public class RetensionMessageServiceTests : IClassFixture<AbsenceFixture>
    {
        private readonly RetensionMessageService service;

        public RetensionMessageServiceTests(AbsenceFixture db)
        {
            // xUnit builds a new instance for each test, so the settings are reloaded each time
            // while both tests share one database.
            service = new RetensionMessageService(db.Open);
            service.FillWarningReports(db.Open());
        }

        [Fact]
        public void GetStudentsForReport_FindsTheStudentsToWarn()
        {
            var high = service.GetStudentsForReport(AbsenceWarningReportEntryID.HighAbsenceWarning).ToList();
            // SLI 2 drops out although its absences match SLI 1's; the fixture sets it apart only
            // by its reason. SLI 3 has no mobile number and SLI 4 was warned yesterday. SLI 1
            // appears once, with the non-empty number.
            Assert.Equal(new[] { 1, 5 }, high.Select(s => s.sli_id));
            var anna = high[0];
            // The per-user row gives English for SLI 1, while SLI 5 falls back to the Danish
            // school setting.
            Assert.Equal(new object[] { "Anna", "anna", "school", "1111", LanguageTypes.English }, new object[] { anna.givenName, anna.username, anna.userdomain, anna.phoneNumber, anna.language });
            Assert.Equal(LanguageTypes.Danish, high[1].language);

            var continuous = service.GetStudentsForReport(AbsenceWarningReportEntryID.ContinuousAbsencewWarning);
            // With MustHaveNoReason at 0, SLI 2 counts here. SLI 4 is listed even though it has a
            // log row, which is for the high-absence report.
            Assert.Equal(new[] { 1, 2, 4 }, continuous.Select(s => s.sli_id));
        }

        [Fact]
        public void MarkStudentsAsRecivedMessage_IsListedInTheLogs()
        {
            // A fixed send time lets this test pick out its own rows by exact date, apart from the
            // fixture's log row.
            var sent = new DateTime(2026, 1, 10, 10, 0, 0);
            service.MarkStudentsAsRecivedMessage(new[] { new RetensionMessageService.StudentSli(1), new RetensionMessageService.StudentSli(3) }, AbsenceWarningReportEntryID.HighAbsenceWarning, sent);

            var log = service.GetStudentSmsLog(sent).Where(e => e.date == sent).ToList();
            // There are two entries, not three, even though SLI 1 has two student rows, and the
            // entry for SLI 3 has a null student.
            Assert.Equal(2, log.Count);
            Assert.All(log, e => Assert.Equal(AbsenceWarningReportEntryID.HighAbsenceWarning, e.EntryID));
            Assert.All(log, e => Assert.Equal(EntryTypes.STUDENT, e.entryType));
            Assert.Equal("anna", log.Single(e => e.student != null).student.username);

            // An interval whose two ends both equal the send time still finds the row, and one
            // that starts a second later finds nothing.
            var interval = new ReportInterval { FromDate = sent, ToDate = sent };
            Assert.Equal(1, service.GetSentSmsForStudent(1, interval).Single().student.sli_id);
            Assert.Null(service.GetSentSmsForStudent(3, interval).Single().student);
            Assert.Empty(service.GetSentSmsForStudent(1, new ReportInterval { FromDate = sent.AddSeconds(1), ToDate = sent.AddDays(1) }));
        }
    }
}
