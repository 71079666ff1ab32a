/*
 * Checks the settings data layer against a real database: subscription writes and reads keyed by
 * user name, and the theme colors and images read through a web-settings row. Each test seeds rows
 * with raw SQL through the fixture, then opens a connection and calls the static Settings methods
 * on it.
 */
using System;
using UMS.Data.Controllers;
using UMS.Data.Models.Settings;
using Microsoft.Data.SqlClient;
using Xunit;

namespace UMS.Data.Tests
{
    public class SettingsTests : IClassFixture<DatabaseFixture>
    {
        /// <summary>
        /// xUnit creates one fixture instance for the class and passes it to each test's
        /// constructor.
        /// </summary>
        private readonly DatabaseFixture db;

        public SettingsTests(DatabaseFixture db)
        {
            this.db = db;
        }

        [Fact]
        public void UpdateSubscription_InsertsThenUpdates_AndGetSubscriptionNeedsAnAppToken()
        {
            db.Execute("Insert Into AppTokens (UserName) Values ('anna')");
            using (var connection = db.Open())
            {
                Settings.UpdateSubscription(connection, "anna", new UpdateSubscriptionCommand { SubNews = true, SubTimetableHoursBefore = 2 });
                // This second call leaves SubNews unset, and the read below expects false. So an
                // update replaces every flag rather than merging with the earlier values.
                Settings.UpdateSubscription(connection, "anna", new UpdateSubscriptionCommand { SubGrades = true, SubTimetableChanges = true, SubTimetableHoursBefore = 5 });
                // "bo" has no AppTokens row, unlike "anna".
                Settings.UpdateSubscription(connection, "bo", new UpdateSubscriptionCommand { SubNews = true });

                var anna = Settings.GetSubscription(connection, "anna");
                Assert.False(anna.SubNews);
                Assert.True(anna.SubGrades);
                Assert.False(anna.SubTimetable);
                Assert.True(anna.SubTimetableChanges);
                Assert.Equal(5, anna.SubTimetableHoursBefore);
                // Reading still gives null for "bo" despite the update call, so the read needs the
                // user's AppTokens row.
                Assert.Null(Settings.GetSubscription(connection, "bo"));
            }
        }

        [Fact]
        public void GetAppColorsAndGetImage_ReadTheSettingsOfTheWebSettingsRow()
        {
            // The +2 hour offset makes the stored instant 10:00 UTC, and the cache checks below
            // compare against it in UTC.
            var changed = new DateTimeOffset(2026, 6, 1, 12, 0, 0, TimeSpan.FromHours(2));
            db.Execute("Insert Into AppSettings (PrimaryColor, SecondaryColor, Logo, LastChanged) Values ('#112233', '#445566', @logo, @changed)",
                new SqlParameter("@logo", new byte[] { 1, 2, 3 }), new SqlParameter("@changed", changed));
            db.Execute("Insert Into UMSWebGeneralSettings (AppSettings_ID, Language) Values (1, 'Danish')");
            using (var connection = db.Open())
            {
                var theme = Settings.GetAppColors(connection, 1);
                Assert.Equal("#112233", theme.ColorPrimary);
                Assert.Equal("#445566", theme.ColorSecondary);
                // An id with no matching row gives null rather than an exception.
                Assert.Null(Settings.GetAppColors(connection, 99));

                // A null last-seen time stands for no cached copy, so the image counts as changed.
                var image = Settings.GetImage(connection, 1, Settings.ImageResource.Logo, null);
                Assert.True(image.FoundImage && image.HasChanged);
                Assert.Equal(new byte[] { 1, 2, 3 }, image.Image);

                // A copy one minute older than LastChanged is reported as changed. One a minute
                // newer is found but unchanged, so the caller can keep its cache.
                var older = Settings.GetImage(connection, 1, Settings.ImageResource.Logo, changed.UtcDateTime.AddMinutes(-1));
                Assert.True(older.HasChanged);
                var cached = Settings.GetImage(connection, 1, Settings.ImageResource.Logo, changed.UtcDateTime.AddMinutes(1));
                Assert.True(cached.FoundImage);
                Assert.False(cached.HasChanged);
                // No menu background was stored, so FoundImage is false.
                Assert.False(Settings.GetImage(connection, 1, Settings.ImageResource.MenuBackground, null).FoundImage);
            }
        }
    }
}
