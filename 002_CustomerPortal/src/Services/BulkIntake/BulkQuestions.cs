namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// The follow-up questions of a bulk intake as the review asks them: the owners whose shares are
/// asked for, the people that can be contact person or fiscal partner, and the questions done.
/// </summary>
public sealed record BulkQuestions(
    IReadOnlyList<(Guid RoleId, Guid PersonId, string Name, decimal? Share)> ShareOwners,
    IReadOnlyList<(Guid Id, string DisplayName)> People,
    IReadOnlySet<string> Done)
{
    /// <summary>No company yet: nothing to ask.</summary>
    public static readonly BulkQuestions None = new([], [], new HashSet<string>());

    /// <summary>The questions neither answered nor skipped.</summary>
    public int Open => new[] { BulkIntakeQuestions.Shares, BulkIntakeQuestions.Contact, BulkIntakeQuestions.Partner, BulkIntakeQuestions.Since }
        .Count(c => !Done.Contains(c));
}
