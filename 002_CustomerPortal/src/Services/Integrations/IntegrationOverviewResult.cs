/*
 * Summarises a snapshot of integration rows by counting error and attention rows and deriving the
 * overall worst state and the rows that need action.
 */
namespace CustomerPortal.Services.Integrations;

public sealed record IntegrationOverviewResult(
    DateTimeOffset Now,
    IReadOnlyList<IntegrationRow> Rows,
    DateTimeOffset? LastHealthCheck)
{
    public int Errors => Rows.Count(r => r.State == IntegrationState.Error);
    public int Attention => Rows.Count(r => r.State == IntegrationState.Attention);

    /// <summary>
    /// Error outranks Attention, which outranks Working; for example, zero errors with two
    /// attention rows gives Attention.
    /// </summary>
    public IntegrationState Worst => Errors > 0 ? IntegrationState.Error
                                   : Attention > 0 ? IntegrationState.Attention
                                   : IntegrationState.Working;

    /// <summary>
    /// Deferred query that re-filters Rows on every enumeration.
    /// </summary>
    public IEnumerable<IntegrationRow> Problems =>
        Rows.Where(r => r.State is IntegrationState.Error or IntegrationState.Attention);
}
