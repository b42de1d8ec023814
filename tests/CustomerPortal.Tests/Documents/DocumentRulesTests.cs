/*
 * Checks the plain rules behind uploads and requests without a web host: how allowed file types
 * are read and matched, when a schedule sends, and when a request counts as overdue.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Uploads;

namespace CustomerPortal.Tests.Documents;

/// <summary>The rules the upload and request jobs rest on.</summary>
public class DocumentRulesTests
{
    [Fact]
    public void The_upload_rules_list_matches_the_extension_of_a_file_name()
    {
        // The stored list comes back as dotted, lowercase extensions, so it matches what
        // FileChecks.Extension returns for "Scan 12.JPG".
        var allowed = UploadService.AllowedExtensions(new UploadPolicy { AllowedExtensions = "pdf, .JPG" });
        Assert.Equal(new[] { ".pdf", ".jpg" }, allowed);
        Assert.Contains(FileChecks.Extension("Scan 12.JPG"), allowed);
        Assert.Contains(".exe", UploadRules.Blocked);
    }

    [Fact]
    public void A_schedule_sends_on_its_working_day_or_day_of_the_month_after_the_period()
    {
        var firstQuarter = new RequestPeriod(RequestPeriodKind.Quarter, 2025, 1);
        // The first quarter of 2025 ends on 31 March, so the first working day after it is Tuesday
        // 1 April.
        Assert.Equal(new DateOnly(2025, 4, 1), ScheduleDates.SendDate(ScheduleSendRule.WorkingDay, 1, 0, firstQuarter));

        var january = new RequestPeriod(RequestPeriodKind.Month, 2025, 1);
        // Day 31 does not exist in February 2025, so the date is clamped to the 28th.
        Assert.Equal(new DateOnly(2025, 2, 28), ScheduleDates.SendDate(ScheduleSendRule.DayOfMonth, 31, 0, january));
    }

    [Fact]
    public void Only_an_open_request_past_its_due_date_is_overdue()
    {
        var today = new DateOnly(2025, 6, 2);
        var request = new DocumentRequest { Status = DocumentRequestStatus.Open, DueDate = today.AddDays(-1) };
        // The request is open and was due yesterday, so it is overdue; once it has been received
        // it is not.
        Assert.True(DocumentRequestService.IsOverdue(request, today));
        request.Status = DocumentRequestStatus.Received;
        Assert.False(DocumentRequestService.IsOverdue(request, today));
    }
}
