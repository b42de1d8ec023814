using CustomerPortal.Services.Companies;

namespace CustomerPortal.Services.Bag;

/// <summary>
/// BAG first, PDOK after.
///
/// <para>The BAG is consulted only when a key is saved — until then this is exactly
/// <see cref="PdokAddressLookup"/>. A refused key or an unreachable BAG also falls back
/// to PDOK.</para>
/// </summary>
public class BagAddressLookup : IAddressLookup
{
    private readonly BagSettingsStore _store;
    private readonly BagApi _bag;
    private readonly PdokAddressLookup _pdok;

    public BagAddressLookup(BagSettingsStore store, BagApi bag, PdokAddressLookup pdok) =>
        (_store, _bag, _pdok) = (store, bag, pdok);

    public async Task<FoundAddress?> FindAsync(string? postcode, string? houseNumber, CancellationToken ct)
    {
        // The key is read on every lookup, so a key saved or removed takes effect on the next
        // call.
        BagSettings settings = await _store.GetAsync(ct);
        if (settings.IsConfigured)
        {
            (BagProblem problem, BagAddress? found) = await _bag.FindAddressAsync(settings, postcode, houseNumber, null, ct);
            if (found is not null)
            {
                // The register postcode is eight-free of spaces, e.g. "7311KZ" is shown as "7311
                // KZ".
                return new FoundAddress(found.Street, found.HouseNumberText,
                                        found.Postcode[..4] + " " + found.Postcode[4..], found.City);
            }
            if (problem == BagProblem.NotFound)
            {
                // The register has no such address; do not look it up elsewhere.
                return null;
            }
            // Unauthorized and Unavailable fall through to PDOK.
        }
        return await _pdok.FindAsync(postcode, houseNumber, ct);
    }
}
