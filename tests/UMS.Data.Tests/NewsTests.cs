/*
 * Checks the News reader against a seeded database. A user sees the feeds they subscribe to plus
 * app news with no feed, and only items whose publish window covers the current time, newest
 * first. A picture file under App/NewsPictures replaces an app news item's large picture URL.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using UMS.Data.Controllers;
using Xunit;

namespace UMS.Data.Tests
{
    public class NewsFixture : DatabaseFixture
    {
        public NewsFixture()
        {
            // Seeds two feeds, one user subscribed to the first, and five items with windows set
            // relative to now: one on the followed feed, one on the other feed, one app news item
            // with no feed, one starting tomorrow and one that ended yesterday.
            Execute(@"
Insert Into RSSFeedsDownloads (FeedURL, Description, DaysBack, AccessToken) Values ('https://a.example/rss', 'A', 7, 'tokenA'), ('https://b.example/rss', 'B', 3, Null);
Insert Into RSSFeedsSubscriptions (UserName, RSSFeedsDownloads_ID) Values ('anna', 1);
Insert Into NewsItems (RSSFeedsDownloads_ID, UMSAppNews, Title, ImageURL, LargePictureURL, PublishStartDate, PublishEndDate) Values
(1, 0, 'Followed', 'small.jpg', 'large.jpg', @yesterday, Null),
(2, 0, 'Not followed', Null, Null, @yesterday, Null),
(Null, 1, 'App news', 'db-small.jpg', 'db-large.jpg', @twoDaysAgo, @tomorrow),
(Null, 1, 'Unpublished', Null, Null, @tomorrow, Null),
(1, 0, 'Expired', Null, Null, @twoDaysAgo, @yesterday)",
                new SqlParameter("@yesterday", DateTime.Now.AddDays(-1)), new SqlParameter("@twoDaysAgo", DateTime.Now.AddDays(-2)), new SqlParameter("@tomorrow", DateTime.Now.AddDays(1)));
        }
    }

    public class NewsTests : IClassFixture<NewsFixture>
    {
        private readonly NewsFixture db;

        public NewsTests(NewsFixture db)
        {
            this.db = db;
        }

        [Fact]
        public async Task GetNewsSettings_GivesTheFeedsTheUserFollows()
        {
            using (var connection = db.Open())
            {
                // Numbers come back as strings, so DaysBack 7 and feed Id 1 are compared as text.
                // A user with no subscription gets an empty list, not null.
                var feed = (await News.GetNewsSettings(connection, "anna")).Single();
                Assert.Equal(new[] { "https://a.example/rss", "A", "7", "tokenA", "1" }, new[] { feed.FeedUrl, feed.Description, feed.DaysBack, feed.AccessToken, feed.RssFeedDownloadsId });
                Assert.Empty(await News.GetNewsSettings(connection, "bo"));
            }
        }

        [Fact]
        public async Task GetNewsFeedAndEntity_GivePublishedNewsNewestFirst_WithLocalAppNewsPictures()
        {
            // The empty file only has to exist. It is named for Id 3, the third item seeded, and
            // the finally block removes the folder so later runs start without it.
            var folder = Path.Combine(AppContext.BaseDirectory, "..", "App", "NewsPictures");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "3-Large.jpg"), "");
            try
            {
                using (var connection = db.Open())
                {
                    var feed = await News.GetNewsFeed(connection, "anna", "/news/");
                    // Followed, published yesterday, comes before App news, published two days
                    // ago. The unfollowed, not yet started and expired items are left out.
                    Assert.Equal(new[] { "Followed", "App news" }, feed.Select(n => n.Title));
                    Assert.Equal("large.jpg", feed[0].LargePictureUrl);
                    var app = feed[1];
                    Assert.True(app.UmsAppNews);
                    Assert.Equal("/news/" + app.Id + "-Large.jpg", app.LargePictureUrl);
                    // No 3-Small.jpg exists, so only the large URL is built from disk and the
                    // small one keeps its database value.
                    Assert.Equal("db-small.jpg", app.ImageUrl);
                    Assert.NotNull(app.PublishEndDateTime);

#pragma warning disable CS0618
                    Assert.Equal("App news", (await News.GetNewsEntity(connection, "anna", "/news/", app.Id)).Title);
                    Assert.Null(await News.GetNewsEntity(connection, "anna", "/news/", 999));
#pragma warning restore CS0618
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
