/*
 * Tests two school data methods against a shared fixture database. CreateSick writes one sick
 * registration, which the test reads back as a raw row. GetSchoolInformation returns only
 * published history, department and education rows, with picture URLs built from the files found
 * on disk.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;
using UMS.Data.Controllers;
using Xunit;

namespace UMS.Data.Tests
{
    public class SchoolTests : IClassFixture<DatabaseFixture>
    {
        private readonly DatabaseFixture db;

        public SchoolTests(DatabaseFixture db)
        {
            this.db = db;
        }

        [Fact]
        public void CreateSick_StoresTheDatesAndTheAppSystem()
        {
            // The systems get ids 1 and 2 in insert order, so a stored systems_id of 2 is the App
            // row.
            db.Execute("Insert Into Sick_Employee_Systems (Description) Values ('Web'), ('App')");
            using (var connection = db.Open())
            {
                SickEmployee.CreateSick(connection, "42", new DateTime(2026, 3, 2, 9, 30, 0), new DateTime(2026, 3, 4, 15, 0, 0), "Influenza", true);
                var cmd = new SqlCommand("Select sli_id, systems_id, startdate, enddate, message, status, sickchild From Sick_Employee_Registrations", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // The text id "42" is stored as an int, start and end keep only their date so
                    // 9:30 and 15:00 are dropped, and status is stored as 1.
                    Assert.Equal(42, reader["sli_id"]);
                    Assert.Equal(2, reader["systems_id"]);
                    Assert.Equal(new DateTime(2026, 3, 2), reader["startdate"]);
                    Assert.Equal(new DateTime(2026, 3, 4), reader["enddate"]);
                    Assert.Equal("Influenza", reader["message"]);
                    Assert.Equal(1, reader["status"]);
                    Assert.Equal(true, reader["sickchild"]);
                }
            }
        }

        [Fact]
        public void GetSchoolInformation_ReadsOnlyPublishedRows()
        {
            // Each table gets one published and one unpublished row. The published education is
            // the second one inserted, which is why its Id is 2.
            db.Execute(@"
Insert Into SchoolInfo_History (Description, Published) Values ('Old', 0), ('Founded 1901', 1);
Insert Into SchoolInfo_Departments (Name, City, Published) Values ('North', 'Aarhus', 1), ('Closed', 'Vejle', 0);
Insert Into SchoolInfo_Educations (Name, Headline, ParentId, Published) Values ('Hidden', 'x', 0, 0), ('Smith', 'Metal', 7, 1)");
            var folder = Path.Combine(AppContext.BaseDirectory, "..", "App", "InfoPictures");
            Directory.CreateDirectory(folder);
            // Picture files are matched by name: history, d plus a department id, or e plus an
            // education id, each with a _Small or _Large suffix. Only their existence matters, so
            // they are empty.
            foreach (var picture in new[] { "history_Small.jpg", "d1_Large.jpg", "e2_Small.jpg" })
                File.WriteAllText(Path.Combine(folder, picture), "");
            try
            {
                using (var connection = db.Open())
                {
                    var info = SchoolInformation.GetSchoolInformation(connection, "/info/");
                    // A URL is the prefix plus the file name when the file exists and null when it
                    // doesn't, as for the history's large picture.
                    Assert.Equal(new[] { "Founded 1901", "/info/history_Small.jpg", null }, new[] { info.History.Description, info.History.ImageUrlSmall, info.History.ImageUrlLarge });
                    var department = info.Departments.Single();
                    Assert.Equal(new[] { "Aarhus", null, "/info/d1_Large.jpg" }, new[] { department.City, department.ImageUrlSmall, department.ImageUrlLarge });
                    var education = info.Educations.Single();
                    Assert.Equal(new object[] { 2, "Smith", "Metal", 7, "/info/e2_Small.jpg", null },
                        new object[] { education.Id, education.Name, education.Headline, education.ParentId, education.ImageUrlSmall, education.ImageUrlLarge });
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
