-- Sample data for the example, loaded into the SQL Server stand-in after src/Schema.sql.
-- The user is anna, a student; the news and timetable dates are relative to today.
Insert Into Students (SLI_ID, StudieNr, CPR, FullName, UserDomain, MobilePhone) Values (1, 'anna', '0102031234', 'Anna Holm', 'school', '12345678');
Insert Into AppTokens (UserName) Values ('anna');
Insert Into SubScriptions (UserName, AppSubNews, AppSubGrades, AppSubTimeTable, AppSubTimeTableChanges, AppSubTimeTableHoursBefore) Values ('anna', 1, 0, 1, 1, 2);

Insert Into SchoolInfo_History (Description, Published) Values ('The school was founded in 1901.', 1);
Insert Into SchoolInfo_Departments (Name, Address, PostalCode, City, Published) Values ('North', 'Skolevej 1', '8000', 'Aarhus', 1);
Insert Into SchoolInfo_Educations (Name, Headline, ParentId, Published) Values ('Smith', 'Metal and forging', 0, 1);

Insert Into RSSFeedsDownloads (FeedURL, Description, DaysBack) Values ('https://news.example/rss', 'School news', 14);
Insert Into RSSFeedsSubscriptions (UserName, RSSFeedsDownloads_ID) Values ('anna', 1);
Insert Into NewsItems (RSSFeedsDownloads_ID, UMSAppNews, Title, Link, PublishStartDate) Values
(1, 0, 'New canteen opens', 'https://news.example/canteen', DateAdd(day, -1, GetDate())),
(Null, 1, 'Exams start next month', Null, DateAdd(day, -3, GetDate()));

Insert Into SkemaBrikkerNewEntries (SkemaBegivenhed_ID, SkemaBrikkerAdminServers_ID, RealStartDateTime, RealEndDateTime, Title, Room) Values
('B1', 1, DateAdd(hour, -16, Convert(date, GetDate())), DateAdd(hour, -15, Convert(date, GetDate())), 'Mathematics', 'Room 12'),
('B2', 1, DateAdd(hour, 32, Convert(date, GetDate())), DateAdd(hour, 33, Convert(date, GetDate())), 'Danish', 'Room 4');
Insert Into SkemaBrikker_Students (SkemaBegivenhed_ID, SkemaBrikkerAdminServers_ID, CPR) Values ('B1', 1, '0102031234'), ('B2', 1, '0102031234');
Insert Into Absence_Registrations (SLI_ID, SkemaBegivenhed_ID, RegistrationDate, Absence, Reason) Values (1, 'B1', DateAdd(hour, -16, Convert(date, GetDate())), 1, 'Doctor');
Insert Into Absence_UserSettings (UserName, AllowReason) Values ('anna', 1);
