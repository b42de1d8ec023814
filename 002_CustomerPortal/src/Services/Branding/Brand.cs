using System.Security.Cryptography;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Branding;

/// <summary>An image as stored with the branding.</summary>
public sealed record BrandImage(byte[] Content, string ContentType);

/// <summary>
/// The resolved brand: the settings, their rendered stylesheet and the images, with a version that changes on any edit
/// so browsers fetch the logo and favicon again afterwards.
/// </summary>
public sealed class Brand
{
    private string? _css;

    public required BrandingSettings Settings { get; init; }
    public BrandImage? Logo { get; init; }
    public BrandImage? Favicon { get; init; }
    public required string Version { get; init; }

    /// <summary>Whether the company name came from the licence.</summary>
    public bool CompanyNameFromLicense { get; init; }

    /// <summary>When set, the moment from which the cached brand is loaded again.</summary>
    public DateTimeOffset? ReloadAt { get; init; }

    /// <summary>The stylesheet every page links to (see <see cref="BrandTheme.Css(BrandingSettings)" />).</summary>
    public string Css => _css ??= BrandTheme.Css(Settings);

    /// <summary>The settings with the chosen standard resolved to its own colours.</summary>
    public BrandPalette Palette => BrandStyles.Resolve(Settings);

    /// <summary>The company name when entered, else the portal name - for headings and the page title.</summary>
    public string DisplayName => Settings.CompanyName ?? Settings.PortalName;
}

/// <summary>
/// Loads the brand from the database once and hands the same result to every page afterwards; the settings page calls
/// <see cref="Invalidate" /> when it saves so the next page shows the change.
/// </summary>
public class BrandingCache(IServiceScopeFactory scopes, TimeProvider clock)
{
    /// <summary>
    /// volatile so a brand stored by one thread is seen by readers without a lock.
    /// </summary>
    private volatile Brand? _brand;
    /// <summary>
    /// Bumped by every Invalidate; a load only publishes its result when no bump happened since it
    /// started.
    /// </summary>
    private int _generation;

    public async Task<Brand> GetAsync(CancellationToken ct = default)
    {
        Brand? brand = _brand;
        // Without ReloadAt a cached brand never expires; with it, the brand is kept only until
        // that moment.
        if (brand is not null && (brand.ReloadAt is not { } acceptedUntil || clock.GetUtcNow() < acceptedUntil))
            return brand;

        // Read before loading, so an Invalidate during the database read is detected afterwards.
        int generation = Volatile.Read(ref _generation);
        // BrandingStore is resolved from its own scope because this cache outlives any request
        // scope.
        await using AsyncServiceScope scope = scopes.CreateAsyncScope();
        brand = await scope.ServiceProvider.GetRequiredService<BrandingStore>().LoadAsync(ct);

        // An invalidation while loading marks the result stale, so the next page rereads the database.
        if (generation == Volatile.Read(ref _generation))
        {
            _brand = brand;
        }

        // Even a stale result is returned to this caller; only later calls reload.
        return brand;
    }

    public void Invalidate()
    {
        // Increment before clearing, so a load finishing in between sees the new generation and
        // does not publish its old result.
        Interlocked.Increment(ref _generation);
        _brand = null;
    }
}
