-- The news feeds that @username follows.
Select RSSFeedsDownloads.FeedURL, RSSFeedsDownloads.Description, RSSFeedsDownloads.DaysBack, RSSFeedsDownloads.AccessToken
, RSSFeedsDownloads.ID As RSSFeedsDownloads_ID
From RSSFeedsDownloads
Join RSSFeedsSubscriptions On RSSFeedsSubscriptions.RSSFeedsDownloads_ID = RSSFeedsDownloads.ID
Where RSSFeedsSubscriptions.UserName = @username
Order By RSSFeedsDownloads.ID
