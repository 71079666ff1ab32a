/*
 * Picks students who qualify for an absence warning SMS (high absence over a recent window, or
 * several days of continuous absence), looks up their names, phone numbers and languages, and
 * writes and reads back the send records in Absence_Reports_SMSLog. GetStudentsForReport chooses
 * the selection query from the report type, then passes the matching ids to GetStudentsInfo.
 * MarkStudentsAsRecivedMessage then logs the sends. The shared options decide whether each report
 * runs and which date window goes into its query; they come from the constructor or are replaced
 * wholesale by FillWarningReports. Every query takes a fresh connection from connectionProvider,
 * except FillWarningReports, which uses the connection passed to it.
 */
using UMS.Common.SMS;
using UMS.Data.Models.Absence;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using UMS.Common;

namespace UMS.Data.Controllers.Absence
{
    public class RetensionMessageService
    {
        public class RetensionServiceOptions
        {
            public ContinuousAbsenceSettings ContinousAbsenceSettings { get; set; }
            public HighAbsenceSettings HighAbsenceSettings { get; set; }
        }

        public class ContinuousAbsenceSettings
        {
            public bool Enabled { get; set; }
            /// <summary>
            /// Unlike the other settings, this value is formatted straight into the SQL text by
            /// String.Format and is not sent as a parameter.
            /// </summary>
            public int ContinuousDays { get; set; } = 3;
            /// <summary>
            /// Becomes the startDate parameter as now minus this many days, keeping the current
            /// time of day.
            /// </summary>
            public int DaysBack { get; set; } = 30;
            /// <summary>
            /// Becomes the MessageGracePeriod parameter as now minus this many days.
            /// </summary>
            public int MessageGracePeriodInDays { get; set; } = 3;
            public bool MustHaveNoReason { get; set; } = true;
        }

        public class HighAbsenceSettings
        {
            public bool Enabled { get; set; }
            /// <summary>
            /// With the default of 5, a run at 14:30 gives a startDate of 14:30 five days earlier.
            /// </summary>
            public int DaysBack { get; set; } = 5;
            public float Limit { get; set; } = 5;
            public int MessageGracePeriodInDays { get; set; } = 3;
            public bool MustHaveNoReason { get; set; } = true;
        }

        /// <summary>
        /// Inherits Equals and GetHashCode from StudentSli, so two StudentInfo objects with the
        /// same sli_id are equal even when their names or phone numbers differ.
        /// </summary>
        public class StudentInfo : StudentSli
        {
            public string givenName;
            public string username, userdomain, phoneNumber;
            public LanguageTypes language;

            public StudentInfo(int sli_id) : base(sli_id)
            {
            }
        }

        /// <summary>
        /// Identity is the sli_id alone, which lets these objects work as keys in sets,
        /// dictionaries and Distinct.
        /// </summary>
        public class StudentSli
        {
            public int sli_id;

            public StudentSli(int sli_id)
            {
                this.sli_id = sli_id;
            }

            public override bool Equals(object obj)
            {
                return obj is StudentSli other &&
                       sli_id == other.sli_id;
            }

            public override int GetHashCode()
            {
                return 11919159 + sli_id.GetHashCode();
            }
        }

        /// <summary>
        /// Holds one raw Absence_Reports_SMSLog row, with the entry type and report id still as
        /// plain ints.
        /// </summary>
        private class SimpleSmsLogEntry
        {
            public int sli_id;
            public DateTime SentDate;
            public int EntryType;
            public int EntryId;
        }

        public class SmsLogEntry
        {
            public StudentInfo student;
            public AbsenceWarningReportEntryID EntryID;
            public DateTime date;
            public EntryTypes entryType;
        }

        /// <summary>
        /// Called once for every query, and each returned connection is disposed by its using
        /// block.
        /// </summary>
        private readonly Func<DbConnection> connectionProvider;
        public RetensionServiceOptions options;

        public RetensionMessageService(Func<DbConnection> connectionProvider, RetensionServiceOptions options)
        {
            this.connectionProvider = connectionProvider;
            // A null options argument gives empty options whose two settings stay null until
            // FillWarningReports assigns them, so the Get…Students methods need one of those paths
            // to have set them.
            this.options = options == null ? new RetensionServiceOptions() : options;
        }

        public RetensionMessageService(Func<DbConnection> connectionProvider) : this(connectionProvider, null)
        {
        }

        public IEnumerable<StudentInfo> GetStudentsForReport(AbsenceWarningReportEntryID reportType)
        {
            var sliData = GetSLIForReportType(reportType);
            var studentsData = GetStudentsInfo(sliData);

            return studentsData;
        }

        /// <summary>
        /// An id other than the two warning reports throws instead of returning an empty set.
        /// </summary>
        private IEnumerable<StudentSli> GetSLIForReportType(AbsenceWarningReportEntryID EntryID)
        {
            switch (EntryID)
            {
                case AbsenceWarningReportEntryID.HighAbsenceWarning:
                    return GetHighAbsenceStudents();
                case AbsenceWarningReportEntryID.ContinuousAbsencewWarning:
                    return GetContinuesAbsenceStudents();
                default:
                    throw new ArgumentException("Unknown report type");
            }
        }

        public IEnumerable<SmsLogEntry> GetStudentSmsLog(DateTime since)
        {
            var logEntries = GetSMSLog_Entries(since);
            // Duplicate ids go through unchanged; they only repeat values inside the SQL IN list.
            var studentSli = logEntries.Select(logEntry => new StudentSli(logEntry.sli_id));
            // Grouping into lists covers an sli_id that returns several info rows, for example
            // when the left join finds more than one ActivitiesSMSPhoneNumbers row. Student 7 with
            // two rows then yields two SmsLogEntry items for each of its log rows, through the
            // SelectMany below.
            var studentInfoMap = GetStudentsInfo(studentSli).GroupBy(x => x.sli_id).ToDictionary(x => x.Key, x => x.ToList());

            // A log entry whose student was filtered out by GetStudentsInfo, for example because
            // the student has no mobile number, comes back with student null.
            return logEntries.SelectMany(logEntry => studentInfoMap.GetValueOrDefault(logEntry.sli_id, new List<StudentInfo> { null }).Select(s => new SmsLogEntry
            {
                date = logEntry.SentDate,
                EntryID = (AbsenceWarningReportEntryID)logEntry.EntryId,
                entryType = (EntryTypes)logEntry.EntryType,
                student = s
            }
            )).ToList();
        }

        /// <summary>
        /// The since bound is inclusive, and every matching row is loaded into memory.
        /// </summary>
        private List<SimpleSmsLogEntry> GetSMSLog_Entries(DateTime since)
        {
            var parameters = new List<SqlParameter>() { new SqlParameter("since", since) };

            string sql =
                "select * from Absence_Reports_SMSLog where SentDate >= @since";

            using (var connection = connectionProvider())
            {
                var logEntries = SqlHandler.ReadToModel(connection, sql, parameters, reader => new SimpleSmsLogEntry
                {
                    sli_id = (int)reader["sli_id"],
                    SentDate = ((DateTimeOffset)reader["SentDate"]).DateTime,
                    EntryType = (int)reader["EntryType"],
                    EntryId = (int)reader["EntryId"]

                });
                return logEntries.ToList();

            }
        }

        /// <summary>
        /// Only the first info row is attached to every entry, and it is null when the student has
        /// no mobile number, so callers must allow a null student.
        /// </summary>
        public IEnumerable<SmsLogEntry> GetSentSmsForStudent(int sliId, ReportInterval interval)
        {
            var sentEntries = GetStudentSmsEntries(sliId, interval);
            var studentInfo = GetStudentsInfo(new[] { new StudentSli(sliId) }).FirstOrDefault();

            return sentEntries.Select(logEntry => new SmsLogEntry
                                {
                                    date = logEntry.SentDate,
                                    EntryID = (AbsenceWarningReportEntryID)logEntry.EntryId,
                                    entryType = (EntryTypes)logEntry.EntryType,
                                    student = studentInfo
                                }).ToList();
        }

        private IEnumerable<SimpleSmsLogEntry> GetStudentSmsEntries(int sliId, ReportInterval interval)
        {
            var parameters = new List<SqlParameter>() {
                new SqlParameter("sliId", sliId),
                new SqlParameter("from", interval.FromDate),
                new SqlParameter("to", interval.ToDate)
            };

            // BETWEEN includes both ends, so entries sent exactly at interval.FromDate or
            // interval.ToDate are returned.
            string sql =
@"Select * From Absence_Reports_SMSLog Where SentDate Between @from AND @to AND SLI_ID = @sliId";

            using (var connection = connectionProvider())
            {
                var logEntries = SqlHandler.ReadToModel(connection, sql, parameters, reader => new SimpleSmsLogEntry
                {
                    sli_id = (int)reader["sli_id"],
                    SentDate = ((DateTimeOffset)reader["SentDate"]).DateTime,
                    EntryType = (int)reader["EntryType"],
                    EntryId = (int)reader["EntryId"]

                });
                return logEntries.ToList();

            }
        }

        /// <summary>
        /// Returns only students who have a non-empty mobile number, so the result can be shorter
        /// than the input, and students without one are silently dropped.
        /// </summary>
        public List<StudentInfo> GetStudentsInfo(IEnumerable<StudentSli> students)
        {
            // The early return also keeps the query from being built with an empty IN (), which
            // SQL Server rejects.
            if (students.Count() == 0)
                return new List<StudentInfo>();

            // The ids are ints joined into the IN list as text. The language comes from the
            // student's ActivitiesSMSPhoneNumbers row, or else from the first general settings
            // row: a numeric value is used as is, 'Danish' maps to 0 and anything else maps to 1.
            string sql =
@"
Select Distinct SLI_ID, FullName, StudieNr, UserDomain
, (Select Top 1 MobilePhone From Students As Dummy Where SLI_ID = Students.SLI_ID And MobilePhone Is Not Null And MobilePhone <> '') As MobilePhone
, IsNull(ActivitiesSMSPhoneNumbers.Language, (Select Top 1 (Case When ISNUMERIC(Language) = 1 Then Language Else (Case When Language = 'Danish' Then 0 Else 1 End) End) From UMSWebGeneralSettings)) As Language
From Students
Left Join ActivitiesSMSPhoneNumbers On ActivitiesSMSPhoneNumbers.UserName = Students.StudieNr
Where
(MobilePhone Is Not Null)
And (MobilePhone <> '')
And SLI_ID In (" + string.Join(", ", students.Select(x => x.sli_id)) + @")
Order By SLI_ID
";
            using (var connection = connectionProvider())
            {
                var command = connection.CreateCommand();
                command.CommandText = sql;
                // The query returns a single result set, so only Tables[0] is read.
                var ds = SqlHandler.FillDataSet(command);

                var result = new List<StudentInfo>();
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    var item = new StudentInfo((int)row["sli_id"])
                    {
                        username = row["StudieNr"] as string,
                        givenName = row["FullName"] as string,
                        phoneNumber = row["MobilePhone"] as string,
                        userdomain = row["UserDomain"] as string,
                        language = (LanguageTypes)row["Language"],
                    };
                    result.Add(item);
                }
                return result;
            }
        }

        public IEnumerable<StudentSli> GetHighAbsenceStudents()
        {
            // A disabled report returns no students without touching the database.
            if (!options.HighAbsenceSettings.Enabled)
                return Enumerable.Empty<StudentSli>();

            return GetStudentsWithAbsenceHigherThanLimit(options.HighAbsenceSettings);
        }

        private IEnumerable<StudentSli> GetStudentsWithAbsenceHigherThanLimit(HighAbsenceSettings HighAbsenceSettings)
        {
            using (var connection = connectionProvider())
            {
                // The query text comes from an embedded resource and takes the parameters listed
                // below.
                string sql = Helper.LoadResourceAsString("Resources.Sql.Absence.Student.StudentsWithHighAbsence.sql");

                var Sqlparameters = new List<SqlParameter>()
                {
                        new SqlParameter("EntryType", EntryTypes.STUDENT),
                        new SqlParameter("EntryID", AbsenceWarningReportEntryID.HighAbsenceWarning),
                        new SqlParameter("startDate", DateTime.Now.AddDays(-HighAbsenceSettings.DaysBack)),
                        new SqlParameter("endDate", DateTime.Now.Date.AddDays(1).AddMilliseconds(-1)){DbType = DbType.DateTime2 },
                        new SqlParameter("MessageGracePeriod", DateTime.Now.AddDays(-HighAbsenceSettings.MessageGracePeriodInDays)),
                        new SqlParameter("MustHaveNoReason", HighAbsenceSettings.MustHaveNoReason)
                };

                IEnumerable<StudentSli> result = SqlHandler.ReadToModel(connection, sql, Sqlparameters, SqlHandler.CommandTimeout, sqlReader =>
                {
                    return new StudentSli((int)sqlReader["sli_id"]);
                });

                // ToList reads every row before the using block disposes the connection.
                return result.ToList();
            }
        }

        public IEnumerable<StudentSli> GetContinuesAbsenceStudents()
        {
            if (!options.ContinousAbsenceSettings.Enabled)
                return Enumerable.Empty<StudentSli>();

            return GetStudentsWithContinousAbsence(options.ContinousAbsenceSettings);
        }

        private IEnumerable<StudentSli> GetStudentsWithContinousAbsence(ContinuousAbsenceSettings ContinuousAbsenceSettings)
        {
            using (var connection = connectionProvider())
            {
                // Same parameter set as the high-absence query but with the continuous-absence
                // report id, plus the ContinuousDays placeholder filled below.
                string sql = Helper.LoadResourceAsString("Resources.Sql.Absence.Student.StudentsContinousAbsence.sql");
                var Sqlparameters = new List<SqlParameter>()
                {
                        new SqlParameter("EntryType", EntryTypes.STUDENT)
                        , new SqlParameter("EntryID", AbsenceWarningReportEntryID.ContinuousAbsencewWarning)
                        , new SqlParameter("startDate", DateTime.Now.AddDays(-ContinuousAbsenceSettings.DaysBack))
                        , new SqlParameter() { DbType = DbType.DateTime2, ParameterName="endDate",Value = DateTime.Now.Date.AddDays(1).AddMilliseconds(-1)}

                        , new SqlParameter("MessageGracePeriod", DateTime.Now.AddDays(-ContinuousAbsenceSettings.MessageGracePeriodInDays))
                        , new SqlParameter("MustHaveNoReason", ContinuousAbsenceSettings.MustHaveNoReason)
                };

                // Replaces {0} in the resource text with ContinuousDays, for example 3. Any
                // literal braces in that SQL would have to be doubled for String.Format to accept
                // it.
                sql = String.Format(sql, ContinuousAbsenceSettings.ContinuousDays);
                IEnumerable<StudentSli> result = SqlHandler.ReadToModel(connection, sql, Sqlparameters, SqlHandler.CommandTimeout, sqlReader =>
                {
                    return new StudentSli((int)sqlReader["sli_id"]);
                });

                return result.ToList();
            }
        }

        /// <summary>
        /// Rebuilds options from Absence_WarningReportSettings, where each row sets one named
        /// property of one report's settings. Settings without a row keep their class defaults, so
        /// Enabled stays false unless a row turns it on. Rows for other report ids are ignored.
        /// Whatever was passed to the constructor is discarded.
        /// </summary>
        public void FillWarningReports(SqlConnection LocalSQLDBConnection)
        {
            string sql = @"
Select *
From Absence_WarningReportSettings
Order By AbsenceWarningReportEntryID
";
            var SettingsDS = new DataSet();
            using (var command = new SqlCommand(sql, LocalSQLDBConnection))
            {
                using (var da = new SqlDataAdapter(command))
                {
                    da.Fill(SettingsDS);

                }
            }

            var continuousAbsenceSettings = new ContinuousAbsenceSettings();
            var highAbsenceSettings = new HighAbsenceSettings();

            foreach (DataRow row in SettingsDS.Tables[0].Rows)
            {
                switch ((AbsenceWarningReportEntryID)row["AbsenceWarningReportEntryID"])
                {
                    case AbsenceWarningReportEntryID.HighAbsenceWarning:
                        SetValue(highAbsenceSettings, row);
                        break;
                    case AbsenceWarningReportEntryID.ContinuousAbsencewWarning:
                        SetValue(continuousAbsenceSettings, row);
                        break;
                }
            }
            options = new RetensionServiceOptions()
            {
                ContinousAbsenceSettings = continuousAbsenceSettings,
                HighAbsenceSettings = highAbsenceSettings
            };
        }

        /// <summary>
        /// Sets a public property on Item by reflection, using the ValueName, ValueType and Value
        /// columns of the row.
        /// </summary>
        private void SetValue(object Item, DataRow Row)
        {

            // The name lookup is case-sensitive, and an unknown ValueName skips the row.
            var prop = Item.GetType().GetProperty(Row["ValueName"].ToString());
            if (prop == null)
                return;

            // Any ValueType other than these three leaves the property unchanged.
            switch (Row["ValueType"].ToString())
            {
                case "int":
                    prop.SetValue(Item, Convert.ToInt32(Row["Value"]), null);
                    break;
                case "nvarchar":
                    prop.SetValue(Item, Convert.ToString(Row["Value"]), null);
                    break;
                case "bit":
                    // Value goes through an int first, so "1" becomes true and "0" becomes false,
                    // while text such as "True" throws a FormatException.
                    prop.SetValue(Item, Convert.ToBoolean(Convert.ToInt32(Row["Value"])), null);
                    break;
            }
        }

        /// <summary>
        /// Marks students as recived message at current time
        /// </summary>
        /// <param name="studentsToMark"></param>
        /// <param name="EntryID"></param>
        public void MarkStudentsAsRecivedMessage(IEnumerable<StudentSli> studentsToMark, AbsenceWarningReportEntryID EntryID)
        {
            // Uses the local current time as the send time.
            MarkStudentsAsRecivedMessage(studentsToMark, EntryID, DateTime.Now);
        }

        /// <summary>
        /// Marks StudentsSli recived message at <paramref name="markDate"/>
        /// </summary>
        /// <param name="studentsToMark"></param>
        /// <param name="EntryID">Type of sms that was sent</param>
        /// <param name="markDate">Date to mark as time sent</param>
        public void MarkStudentsAsRecivedMessage(IEnumerable<StudentSli> studentsToMark, AbsenceWarningReportEntryID EntryID, DateTime markDate)
        {
            // Returning on an empty input avoids building an Insert with an empty Values list.
            if (studentsToMark.Count() == 0)
                return;

            // Chunk the students into predefined batches of 1000. The reason for this is that
            // a batch cannot be larger than 1000, if they are all in the same
            // batch we will exceed the size of batch.
            foreach (var chunk in studentsToMark.Batch(1000))
            {
                var students = chunk.ToList();
                var sql =
$@"
Insert Into Absence_Reports_SMSLog (SLI_ID, SentDate, EntryType, EntryID) Values
{string.Join(", ", students.Select(s => string.Format("({0}, @markDate, {1}, {2})", s.sli_id, (int)EntryTypes.STUDENT, (int)EntryID) + Environment.NewLine))}
";
                using (var connection = connectionProvider())
                {
                    var command = connection.CreateCommand();
                    command.CommandText = sql;
                    // Typed as DateTimeOffset, which matches the readers above that cast SentDate
                    // to DateTimeOffset.
                    command.Parameters.Add(new SqlParameter { ParameterName = "@markDate", Value = markDate, SqlDbType = SqlDbType.DateTimeOffset });
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
