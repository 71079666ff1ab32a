/*
 * Plain data classes, mostly string properties with public getters and setters, passed between the
 * data code and its callers for timetables, news, school information, absence report intervals,
 * app themes and subscription updates. Only TimetableItem adds behaviour, by overriding equality.
 */
using System;
using System.Collections.Generic;

namespace UMS.Data.Models
{
    public class TimetableItem
    {
        public string TimetableId { get; set; }
        public int AdminServerId { get; set; }
        public string Body { get; set; }
        public string UmsComment { get; set; }
        public string AbsenceReason { get; set; }

        /// <summary>
        /// Body, UmsComment and AbsenceReason take no part, so two items for the same block, one
        /// with a reason and one without, are equal. TimetableId is compared with the string ==
        /// operator, which is ordinal and case-sensitive, and two null ids count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is TimetableItem other && AdminServerId == other.AdminServerId && TimetableId == other.TimetableId;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields that Equals compares, so equal items always share a hash
            // code; HashCode.Combine also accepts a null TimetableId.
            return HashCode.Combine(AdminServerId, TimetableId);
        }
    }

    public class TimetableSettings
    {
        /// <summary>
        /// The work hours are strings, not times, so whoever reads them has to parse them.
        /// </summary>
        public string StartWorkHour { get; set; }
        public string EndWorkHour { get; set; }
        public bool SaturdayOffHour { get; set; }
        public bool SundayOffHour { get; set; }
        public string StartupView { get; set; }
        public bool ScrollToOnHour { get; set; }
        public bool ShowTimeOnBlocks { get; set; }
    }

    public class NewsSettings
    {
        public string FeedUrl { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// DaysBack is a string too, so any number it holds has to be parsed by its reader.
        /// </summary>
        public string DaysBack { get; set; }
        public string AccessToken { get; set; }
        public string RssFeedDownloadsId { get; set; }
    }

    public class NewsItem
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Link { get; set; }
        public string ImageUrl { get; set; }
        public string LargePictureUrl { get; set; }
        public int Id { get; set; }
        public bool UmsAppNews { get; set; }
        /// <summary>
        /// The start exists both as text and as a DateTime in two separate properties, and nothing
        /// here keeps the two in step.
        /// </summary>
        public string PublishStartDate { get; set; }
        public DateTime PublishStartDateTime { get; set; }
        /// <summary>
        /// The end is nullable, while the start is not.
        /// </summary>
        public DateTime? PublishEndDateTime { get; set; }
    }
}

namespace UMS.Data.Models.Absence
{
    public class ReportInterval
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }
}

namespace UMS.Data.Models.SchoolInformation
{
    public class SchoolInformation
    {
        /// <summary>
        /// The example program checks History for null before using it, and enumerates both lists
        /// directly.
        /// </summary>
        public HistoryItem History { get; set; }
        public List<DepartmentItem> Departments { get; set; }
        public List<EducationItem> Educations { get; set; }
    }

    public class HistoryItem
    {
        public string Description { get; set; }
        public string ImageUrlSmall { get; set; }
        public string ImageUrlLarge { get; set; }
    }

    public class DepartmentItem
    {
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public string Address { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string Email { get; set; }
        public string Twitter { get; set; }
        public string Facebook { get; set; }
        public string Website { get; set; }
        public string ShortDescription { get; set; }
        public string ImageUrlSmall { get; set; }
        public string ImageUrlLarge { get; set; }
    }

    public class EducationItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Headline { get; set; }
        public string ShortDescription { get; set; }
        public int ParentId { get; set; }
        public string ImageUrlSmall { get; set; }
        public string ImageUrlLarge { get; set; }
    }
}

namespace UMS.Data.Models.App
{
    public class AppTheme
    {
        public string ColorPrimary { get; set; }
        public string ColorSecondary { get; set; }
    }
}

namespace UMS.Data.Models.Settings
{
    public class UpdateSubscriptionCommand
    {
        public bool SubNews { get; set; }
        public bool SubGrades { get; set; }
        public bool SubTimetable { get; set; }
        public bool SubTimetableChanges { get; set; }
        /// <summary>
        /// A count of hours, kept as an int beside the four on/off subscription flags.
        /// </summary>
        public int SubTimetableHoursBefore { get; set; }
    }
}
