/*
 * Builds the published school information from one batch of three SELECT statements covering
 * history, departments and educations. Each result table goes to its own mapper, which copies
 * columns into model items. A picture URL is added only when the matching file exists under
 * App/InfoPictures, one folder above the app's base directory. The table indexes in
 * GetSchoolInformation depend on the order of the statements in the batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using UMS.Data.Models.SchoolInformation;

namespace UMS.Data.Controllers
{
    public class SchoolInformation
    {
        /// <summary>
        /// Runs synchronously. urlPathToInfoPictures is joined to file names by plain
        /// concatenation, so the caller's prefix must end with the separator the URLs need.
        /// </summary>
        public static Models.SchoolInformation.SchoolInformation GetSchoolInformation(DbConnection localSqlConnection, string urlPathToInfoPictures)
        {
            var cmd = localSqlConnection.CreateCommand();
            // Only rows with Published = 1 are returned. The three result sets arrive as
            // Tables[0], [1] and [2] in statement order, so reordering the statements would hand
            // the wrong table to each mapper.
            var sql = @"
SELECT * FROM SchoolInfo_History where Published = 1
SELECT * FROM SchoolInfo_Departments where Published = 1
SELECT * FROM SchoolInfo_Educations where Published = 1
";
            cmd.CommandText = sql;                  
            DataSet ds = SqlHandler.FillDataSet(cmd);

            // An empty history table gives a null History, while empty department or education
            // tables give empty lists.
            return new Models.SchoolInformation.SchoolInformation
            {
                History = GetHistory(ds.Tables[0], urlPathToInfoPictures),           
                Departments = GetDepartments(ds.Tables[1], urlPathToInfoPictures),  
                Educations = GetEducations(ds.Tables[2], urlPathToInfoPictures)                
            };
        }

        /// <summary>
        /// Only the first row's Description is used, even when several history rows are published.
        /// The picture names are fixed, so one small/large pair serves the whole history.
        /// </summary>
        private static HistoryItem GetHistory(DataTable dataTable, string picturePath)
        {
            if (dataTable.Rows.Count == 0)
            {
                return null;
            }

            var historyItem = new HistoryItem
            {
                Description = dataTable.Rows[0]["Description"].ToString()
            };
            // Picture files are looked up one folder above the app's base directory, in
            // App/InfoPictures. The URL is built from the caller's base path and the same file
            // name.
            var umsPath = AppDomain.CurrentDomain.BaseDirectory;
            // Small and large pictures are checked independently, so one URL can be set while the
            // other stays unset.
            if (File.Exists(Path.Combine(umsPath, "..", "App", "InfoPictures", "history_Small.jpg")))
            {
                historyItem.ImageUrlSmall = picturePath + "history_Small.jpg";
            }
            if (File.Exists(Path.Combine(umsPath, "..", "App", "InfoPictures", "history_Large.jpg")))
            {
                historyItem.ImageUrlLarge = picturePath + "history_Large.jpg";
            }
            return historyItem;                        
        }

        /// <summary>
        /// ID is read only to locate pictures and is not stored on the item. For id 7, the files
        /// checked are d7_Small.jpg and d7_Large.jpg, and the URLs become urlPathToInfoPictures +
        /// "d7_Small.jpg" and urlPathToInfoPictures + "d7_Large.jpg".
        /// </summary>
        private static List<DepartmentItem> GetDepartments(DataTable dataTable, string urlPathToInfoPictures)
        {
            List<DepartmentItem> departmentItems = new List<DepartmentItem>();
            foreach (DataRow row in dataTable.Rows)
            {
                var departmentItem = new DepartmentItem
                {
                    Name = row["Name"].ToString(),
                    PhoneNumber = row["PhoneNumber"].ToString(),
                    Address = row["Address"].ToString(),
                    PostalCode = row["PostalCode"].ToString(),
                    City = row["City"].ToString(),
                    Email = row["Email"].ToString(),
                    Twitter = row["Twitter"].ToString(),
                    Facebook = row["Facebook"].ToString(),
                    Website = row["Website"].ToString(),
                    ShortDescription = row["ShortDescription"].ToString()
                };
                // ID must be a non-null int or the cast throws. An id of 0 skips the picture
                // lookup entirely.
                var id = (int) row["ID"];
                if (id != 0)
                {
                    var umsPath = AppDomain.CurrentDomain.BaseDirectory;
                    if (File.Exists(Path.Combine(umsPath, "..", "App", "InfoPictures", "d" + id + "_Small.jpg")))
                    {
                        departmentItem.ImageUrlSmall = urlPathToInfoPictures + "d" + id + "_Small.jpg";
                    }
                    if (File.Exists(Path.Combine(umsPath, "..", "App", "InfoPictures", "d" + id + "_Large.jpg")))
                    {
                        departmentItem.ImageUrlLarge = urlPathToInfoPictures + "d" + id + "_Large.jpg";
                    }
                }
                departmentItems.Add(departmentItem);
            }
            return departmentItems;
        }

        /// <summary>
        /// Follows the department pattern but with an "e" prefix, so education 7 and department 7
        /// never share a file. ID and ParentId are both cast to int, so neither may be null.
        /// </summary>
        private static List<EducationItem> GetEducations(DataTable dataTable, string urlPathToInfoPictures)
        {
            List<EducationItem> educationItems = new List<EducationItem>();
            foreach (DataRow row in dataTable.Rows)
            {
                var educationItem = new EducationItem
                {
                    Id = (int) row["ID"],
                    Name = row["Name"].ToString(),
                    Headline = row["Headline"].ToString(),
                    ShortDescription = row["ShortDescription"].ToString(),
                    ParentId = (int) row["ParentId"]
                };
                // ID is read a second time here only for the picture lookup; it holds the same
                // value as Id above.
                var id = (int)row["ID"];
                if (id != 0)
                {
                    var umsPath = AppDomain.CurrentDomain.BaseDirectory;
                    if (File.Exists(Path.Combine(umsPath, "..", "App", "InfoPictures", "e" + id + "_Small.jpg")))
                    {
                        educationItem.ImageUrlSmall = urlPathToInfoPictures + "e" + id + "_Small.jpg";
                    }
                    if (File.Exists(Path.Combine(umsPath, "..", "App", "InfoPictures", "e" + id + "_Large.jpg")))
                    {
                        educationItem.ImageUrlLarge = urlPathToInfoPictures + "e" + id + "_Large.jpg";
                    }
                }
                educationItems.Add(educationItem);
            }
            return educationItems;
        }
    }
}
