/*
 * Declares immutable records for monthly request and cost totals, and for labelled
 * before-and-after changes.
 */
namespace CustomerPortal.Services.Kvk.Dataservice;

public sealed record KvkUsageMonth(string Month, int Requests, decimal EstimatedCost, int TestRequests);

public sealed record KvkChange(string Label, string Subject, string Before, string After)
{
    /// <summary>
    /// A null Before marks an added entry, and a null After marks a removed one.
    /// </summary>
    public bool Added => Before is null;
    public bool Removed => After is null;
}
