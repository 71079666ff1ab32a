-- The published news that @username sees, newest first: the items of the feeds that the user
-- follows and the app's own news. @entityId 0 gives them all, any other value only that item.
Select NewsItems.Title, NewsItems.Description, NewsItems.Link, NewsItems.ImageURL, NewsItems.LargePictureURL
, NewsItems.ID, NewsItems.UMSAppNews, NewsItems.PublishStartDate, NewsItems.PublishEndDate
From NewsItems
Where (NewsItems.UMSAppNews = 1
    Or NewsItems.RSSFeedsDownloads_ID In (Select RSSFeedsDownloads_ID From RSSFeedsSubscriptions Where UserName = @username))
And NewsItems.PublishStartDate <= GetDate()
And (NewsItems.PublishEndDate Is Null Or NewsItems.PublishEndDate > GetDate())
And (@entityId = 0 Or NewsItems.ID = @entityId)
Order By NewsItems.PublishStartDate Desc
