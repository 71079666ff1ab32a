/*
 * Reads a user's news settings and news items through SQL scripts loaded from embedded resources,
 * and maps each row of the first result table into a model object. For items flagged as app news,
 * it replaces the image URLs with URLs of local picture files when those files exist on disk.
 * GetNewsFeed does the real work, and GetNewsEntity reuses it with an entity id and keeps only the
 * first item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using UMS.Data.Models;

namespace UMS.Data.Controllers
{
    public static class News
    {
        public static async Task<List<NewsSettings>> GetNewsSettings(DbConnection localSqlConnection, string username)
        {
            var sql = Helper.LoadResourceAsString("Resources.Sql.News.GetNewsSettings.sql");
            var cmd = localSqlConnection.CreateCommand();
            cmd.CommandText = sql;    
            cmd.Parameters.Add(new SqlParameter{ParameterName = "@username", Value = username, SqlDbType = SqlDbType.NVarChar});
            DataSet ds = await SqlHandler.FillDataSetAsync(cmd);
            List<NewsSettings> newsSettings = new List<NewsSettings>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                // ToString on a DBNull column gives an empty string, so null database values
                // arrive here as "" rather than null.
                newsSettings.Add(new NewsSettings
                {
                    FeedUrl = row["FeedURL"].ToString(),
                    Description = row["Description"].ToString(),
                    DaysBack = row["DaysBack"].ToString(),
                    AccessToken = row["AccessToken"].ToString(),
                    RssFeedDownloadsId = row["RSSFeedsDownloads_ID"].ToString()                            
                });
            }
            return newsSettings;
        }

        public static async Task<List<NewsItem>> GetNewsFeed(DbConnection localSqlConnection, string username, string urlPathToNewsPictures, int entityId = 0)
        {
            var sql = Helper.LoadResourceAsString("Resources.Sql.News.GetNewsFeed.sql");
            var cmd = localSqlConnection.CreateCommand();
            cmd.CommandText = sql;    
            cmd.Parameters.Add(new SqlParameter{ParameterName = "@username", Value = username, SqlDbType = SqlDbType.NVarChar});
            cmd.Parameters.Add(new SqlParameter{ParameterName = "@entityId", Value = entityId, SqlDbType = SqlDbType.Int});
            DataSet ds = await SqlHandler.FillDataSetAsync(cmd);
            var list = new List<NewsItem>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                
                // ID, UMSAppNews and PublishStartDate are cast directly, so these columns must be
                // non-null or the cast throws. PublishEndDate uses "as DateTime?", so a DBNull end
                // date becomes null. PublishStartDate is kept both as text and as a DateTime.
                var item = new NewsItem()
                {
                    Title = row["Title"].ToString(),
                    Description = row["Description"].ToString(),
                    Link = row["Link"].ToString(),
                    ImageUrl = row["ImageURL"].ToString(),
                    LargePictureUrl = row["LargePictureURL"].ToString(),                    
                    Id = (int) row["ID"],
                    UmsAppNews = (bool) row["UMSAppNews"],
                    PublishStartDate = row["PublishStartDate"].ToString(),
                    PublishStartDateTime = (DateTime)row["PublishStartDate"],
                    PublishEndDateTime = row["PublishEndDate"] as DateTime?
                };
                // Only app news with a non-zero id gets local pictures. Small and large files are
                // checked separately, and a missing file leaves the database URL in place.
                if (item.UmsAppNews && item.Id != 0)
                {
                    // Picture files sit one folder above the app's base directory, in
                    // App/NewsPictures. For id 42 the check is
                    // umsPath/../App/NewsPictures/42-Large.jpg, and the returned URL is
                    // urlPathToNewsPictures + "42-Large.jpg".
                    var umsPath = AppDomain.CurrentDomain.BaseDirectory;
                    if (File.Exists(Path.Combine(umsPath, "..", "App", "NewsPictures", item.Id + "-Large.jpg")))
                    {
                        item.LargePictureUrl = string.Format("{0}{1}-Large.jpg", urlPathToNewsPictures, item.Id);
                    }
                    if (File.Exists(Path.Combine(umsPath, "..", "App", "NewsPictures", item.Id + "-Small.jpg")))
                    {
                        item.ImageUrl = string.Format("{0}{1}-Small.jpg", urlPathToNewsPictures, item.Id);
                    }
                }

                list.Add(item);
            }
            return list;
        }
        
        [Obsolete("Used by old App")]
        public static async Task<NewsItem> GetNewsEntity(DbConnection localSqlConnection, string username, string urlPathToNewsPictures, int entityId)
        {
            // When the feed query returns no row, FirstOrDefault gives null.
            var list = await GetNewsFeed(localSqlConnection, username, urlPathToNewsPictures, entityId);
            return list.FirstOrDefault();
        }
    }
}
