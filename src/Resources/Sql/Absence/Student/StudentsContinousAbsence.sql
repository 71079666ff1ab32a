-- Students absent on each of {0} consecutive days between @startDate and @endDate, leaving out
-- those messaged for @EntryID since @MessageGracePeriod. {0} is put in by String.Format.
Select Distinct Anchor.SLI_ID As sli_id
From Absence_Registrations As Anchor
Where Anchor.RegistrationDate Between @startDate And @endDate
And (@MustHaveNoReason = 0 Or Anchor.Reason Is Null)
And (
    Select Count(Distinct Convert(date, Later.RegistrationDate))
    From Absence_Registrations As Later
    Where Later.SLI_ID = Anchor.SLI_ID
    And Later.RegistrationDate Between @startDate And @endDate
    And (@MustHaveNoReason = 0 Or Later.Reason Is Null)
    And DateDiff(day, Anchor.RegistrationDate, Later.RegistrationDate) Between 0 And {0} - 1) >= {0}
And Anchor.SLI_ID Not In (
    Select SLI_ID From Absence_Reports_SMSLog
    Where EntryType = @EntryType And EntryID = @EntryID And SentDate >= @MessageGracePeriod)
