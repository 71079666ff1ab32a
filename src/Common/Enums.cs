/*
 * Enumerations shared across three namespaces. LanguageTypes, EntryTypes and
 * AbsenceWarningReportEntryID set explicit numbers; the others number their members from 0 in
 * declaration order.
 */
namespace UMS.Common
{
    public enum LanguageTypes
    {
        Danish = 0,
        English = 1
    }

    public enum UserTypes
    {
        Student,
        Teacher
    }

    public enum ObjectTypes
    {
        Teachers,
        Students,
        SchoolTimetable
    }

    public enum UMSExceptionCode
    {
        InternalError
    }
}

namespace UMS.Common.SMS
{
    public enum EntryTypes
    {
        STUDENT = 1
    }
}

namespace UMS.Data.Models.Absence
{
    public enum AbsenceWarningReportEntryID
    {
        HighAbsenceWarning = 1,
        ContinuousAbsencewWarning = 2
    }
}
