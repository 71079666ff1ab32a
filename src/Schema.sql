-- The tables that the library's SQL and the timetable stand-in read or write.

CREATE TABLE AppTokens (
    ID int IDENTITY(1,1) PRIMARY KEY,
    UserName nvarchar(100) NOT NULL
);

CREATE TABLE SubScriptions (
    UserName nvarchar(100) NOT NULL PRIMARY KEY,
    AppSubNews bit NULL,
    AppSubGrades bit NULL,
    AppSubTimeTable bit NULL,
    AppSubTimeTableChanges bit NULL,
    AppSubTimeTableHoursBefore int NULL
);

CREATE TABLE AppSettings (
    ID int IDENTITY(1,1) PRIMARY KEY,
    PrimaryColor nvarchar(20) NULL,
    SecondaryColor nvarchar(20) NULL,
    Logo varbinary(max) NULL,
    LoginBackground varbinary(max) NULL,
    MenuBackground varbinary(max) NULL,
    LastChanged datetimeoffset NOT NULL
);

CREATE TABLE UMSWebGeneralSettings (
    ID int IDENTITY(1,1) PRIMARY KEY,
    AppSettings_ID int NULL,
    Language nvarchar(50) NULL
);

CREATE TABLE Sick_Employee_Systems (
    id int IDENTITY(1,1) PRIMARY KEY,
    Description nvarchar(100) NOT NULL
);

CREATE TABLE Sick_Employee_Registrations (
    id int IDENTITY(1,1) PRIMARY KEY,
    sli_id int NOT NULL,
    systems_id int NULL,
    startdate datetime NOT NULL,
    enddate datetime NULL,
    message nvarchar(max) NULL,
    status int NOT NULL,
    sickchild bit NOT NULL
);

CREATE TABLE SchoolInfo_History (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Description nvarchar(max) NULL,
    Published bit NOT NULL
);

CREATE TABLE SchoolInfo_Departments (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(200) NULL,
    PhoneNumber nvarchar(50) NULL,
    Address nvarchar(200) NULL,
    PostalCode nvarchar(20) NULL,
    City nvarchar(100) NULL,
    Email nvarchar(200) NULL,
    Twitter nvarchar(200) NULL,
    Facebook nvarchar(200) NULL,
    Website nvarchar(200) NULL,
    ShortDescription nvarchar(max) NULL,
    Published bit NOT NULL
);

CREATE TABLE SchoolInfo_Educations (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(200) NULL,
    Headline nvarchar(200) NULL,
    ShortDescription nvarchar(max) NULL,
    ParentId int NOT NULL,
    Published bit NOT NULL
);

CREATE TABLE WebSchemaSettings (
    ID int IDENTITY(1,1) PRIMARY KEY,
    StartWorkHour int NOT NULL,
    EndWorkHour int NOT NULL,
    SaturdayOffHour bit NOT NULL,
    SundayOffHour bit NOT NULL,
    StartupView nvarchar(50) NULL,
    ScrollToOnHour bit NOT NULL,
    ShowTimeOnBlocks bit NOT NULL
);

-- One student may have several rows for one SLI_ID.
CREATE TABLE Students (
    ID int IDENTITY(1,1) PRIMARY KEY,
    SLI_ID int NOT NULL,
    StudieNr nvarchar(100) NULL,
    CPR nvarchar(20) NULL,
    FullName nvarchar(200) NULL,
    UserDomain nvarchar(100) NULL,
    MobilePhone nvarchar(50) NULL
);

CREATE TABLE ActivitiesSMSPhoneNumbers (
    UserName nvarchar(100) NOT NULL PRIMARY KEY,
    Language int NULL
);

CREATE TABLE SkemaBrikkerNewEntries (
    SkemaBegivenhed_ID nvarchar(100) NOT NULL,
    SkemaBrikkerAdminServers_ID int NOT NULL,
    RealStartDateTime datetime NOT NULL,
    RealEndDateTime datetime NOT NULL,
    Title nvarchar(200) NULL,
    Room nvarchar(100) NULL,
    PRIMARY KEY (SkemaBegivenhed_ID, SkemaBrikkerAdminServers_ID)
);

CREATE TABLE SkemaBrikker_Teachers (
    SkemaBegivenhed_ID nvarchar(100) NOT NULL,
    SkemaBrikkerAdminServers_ID int NOT NULL,
    CPR nvarchar(20) NOT NULL
);

CREATE TABLE SkemaBrikker_Students (
    SkemaBegivenhed_ID nvarchar(100) NOT NULL,
    SkemaBrikkerAdminServers_ID int NOT NULL,
    CPR nvarchar(20) NOT NULL
);

CREATE TABLE TimeTableBlocks_AddonInfo (
    SkemaBegivenhed_ID nvarchar(100) NOT NULL,
    SkemaBrikkerAdminServers_ID int NOT NULL,
    Comments nvarchar(max) NULL,
    PRIMARY KEY (SkemaBegivenhed_ID, SkemaBrikkerAdminServers_ID)
);

-- Absence registrations per timetable block; Reason is null when none is given.
CREATE TABLE Absence_Registrations (
    ID int IDENTITY(1,1) PRIMARY KEY,
    SLI_ID int NOT NULL,
    SkemaBegivenhed_ID nvarchar(100) NOT NULL,
    RegistrationDate datetime NOT NULL,
    Absence float NOT NULL,
    Reason nvarchar(200) NULL
);

-- Whether absence reasons are shown to the user.
CREATE TABLE Absence_UserSettings (
    UserName nvarchar(100) NOT NULL PRIMARY KEY,
    AllowReason bit NOT NULL
);

CREATE TABLE Absence_WarningReportSettings (
    ID int IDENTITY(1,1) PRIMARY KEY,
    AbsenceWarningReportEntryID int NOT NULL,
    ValueName nvarchar(100) NOT NULL,
    ValueType nvarchar(20) NOT NULL,
    Value nvarchar(100) NULL
);

CREATE TABLE Absence_Reports_SMSLog (
    ID int IDENTITY(1,1) PRIMARY KEY,
    SLI_ID int NOT NULL,
    SentDate datetimeoffset NOT NULL,
    EntryType int NOT NULL,
    EntryID int NOT NULL
);

CREATE TABLE RSSFeedsDownloads (
    ID int IDENTITY(1,1) PRIMARY KEY,
    FeedURL nvarchar(500) NOT NULL,
    Description nvarchar(200) NULL,
    DaysBack int NULL,
    AccessToken nvarchar(200) NULL
);

-- The feeds that each user follows.
CREATE TABLE RSSFeedsSubscriptions (
    UserName nvarchar(100) NOT NULL,
    RSSFeedsDownloads_ID int NOT NULL,
    PRIMARY KEY (UserName, RSSFeedsDownloads_ID)
);

-- Items of the feeds, and the app's own news (UMSAppNews = 1, with no feed).
CREATE TABLE NewsItems (
    ID int IDENTITY(1,1) PRIMARY KEY,
    RSSFeedsDownloads_ID int NULL,
    UMSAppNews bit NOT NULL,
    Title nvarchar(500) NULL,
    Description nvarchar(max) NULL,
    Link nvarchar(500) NULL,
    ImageURL nvarchar(500) NULL,
    LargePictureURL nvarchar(500) NULL,
    PublishStartDate datetime NOT NULL,
    PublishEndDate datetime NULL
);
