/*
 * Works out a client file's work status from its completion time and next review date against
 * today, and maps statuses and risk levels to display text and badge classes. The checks in Of run
 * in order, so a file without a completion time is in progress even if its review date has passed.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>Derives the work status of a client's file.</summary>
public static class WwftStatuses
{
    public const int DueSoonDays = 30;

    public static WwftStatus Of(WwftFile? file, DateOnly today)
    {
        if (file is null)
        {
            return WwftStatus.NotStarted;
        }

        // A file counts as in progress until it has both a completion time and a next review date.
        if (file.CompletedAt is null || file.NextReviewDate is not { } next)
        {
            return WwftStatus.InProgress;
        }

        if (next < today)
        {
            return WwftStatus.Overdue;
        }

        // The window is inclusive: with today 1 March, a review on 31 March is due, and one on 1
        // April is complete.
        return next <= today.AddDays(DueSoonDays) ? WwftStatus.ReviewDue : WwftStatus.Complete;
    }

    /// <summary>
    /// The default arm covers Overdue and any other value.
    /// </summary>
    public static string Text(WwftStatus status) => status switch
    {
        WwftStatus.NotStarted => "Not started",
        WwftStatus.InProgress => "In progress",
        WwftStatus.Complete => "Complete",
        WwftStatus.ReviewDue => "Review due",
        _ => "Overdue",
    };

    public static string Badge(WwftStatus status) => status switch
    {
        WwftStatus.NotStarted => "text-bg-secondary",
        WwftStatus.InProgress => "text-bg-info",
        WwftStatus.Complete => "text-bg-success",
        WwftStatus.ReviewDue => "text-bg-warning",
        _ => "text-bg-danger",
    };

    /// <summary>
    /// High and any other level get the danger badge.
    /// </summary>
    public static string RiskBadge(WwftRiskLevel level) => level switch
    {
        WwftRiskLevel.Low => "text-bg-success",
        WwftRiskLevel.Standard => "text-bg-primary",
        _ => "text-bg-danger",
    };
}
