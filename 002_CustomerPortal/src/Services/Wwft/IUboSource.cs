/*
 * A UBO source that exposes its kind, whether it can fetch, and a lookup by customer id.
 */
namespace CustomerPortal.Services.Wwft;

public interface IUboSource
{
    UboSourceKind Kind { get; }

    bool CanFetch { get; }

    Task<UboSourceResult> GetAsync(Guid customerId, CancellationToken ct = default);
}
