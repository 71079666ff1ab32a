-- Students whose absence between @startDate and @endDate is above the Limit setting of @EntryID
-- (5 where there is no such row), leaving out those messaged for it since @MessageGracePeriod.
Select Absence_Registrations.SLI_ID As sli_id
From Absence_Registrations
Where Absence_Registrations.RegistrationDate Between @startDate And @endDate
And (@MustHaveNoReason = 0 Or Absence_Registrations.Reason Is Null)
And Absence_Registrations.SLI_ID Not In (
    Select SLI_ID From Absence_Reports_SMSLog
    Where EntryType = @EntryType And EntryID = @EntryID And SentDate >= @MessageGracePeriod)
Group By Absence_Registrations.SLI_ID
Having Sum(Absence_Registrations.Absence) > IsNull((
    Select Top 1 Convert(float, Value) From Absence_WarningReportSettings
    Where AbsenceWarningReportEntryID = @EntryID And ValueName = 'Limit'), 5)
