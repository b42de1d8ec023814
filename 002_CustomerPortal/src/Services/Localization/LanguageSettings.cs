using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Localization;

/// <summary>The portal-wide default language: the <c>Settings</c> table, read once per request, so a change
/// applies with no restart.</summary>
public class LanguageSettings(AppDbContext db, IOptions<PortalOptions> options, IHttpContextAccessor http, TimeProvider clock)
{
    public const string DefaultKey = "Localization:DefaultLanguage";

    /// <summary>The default language, kept in the request's items after the first read.</summary>
    public async Task<string> DefaultAsync(CancellationToken ct = default)
    {
        // The stored value is only reused when it is a string. Each request reads the Settings
        // table at most once.
        if (http.HttpContext?.Items.TryGetValue(DefaultKey, out var cached) == true && cached is string stored) return stored;

        var setting = Languages.Normalize(await db.Settings.AsNoTracking()
            .Where(s => s.Key == DefaultKey)
            .Select(s => s.Value)
            .SingleOrDefaultAsync(ct));
        // Fallback order is the Settings row, then the configured option, then "nl". A value
        // Normalize rejects falls through to the next source.
        var language = setting ?? Languages.Normalize(options.Value.DefaultLanguage) ?? "nl";

        if (http.HttpContext != null) http.HttpContext.Items[DefaultKey] = language;
        return language;
    }

    public async Task SetDefaultAsync(string? language, Guid? byUserId, CancellationToken ct = default)
    {
        // A missing or unrecognised language is stored as "nl".
        var value = Languages.Normalize(language) ?? "nl";
        var setting = await db.Settings.SingleOrDefaultAsync(s => s.Key == DefaultKey, ct)
                   ?? db.Settings.Add(new Setting { Key = DefaultKey }).Entity;

        setting.Value = value;
        setting.UpdatedAt = clock.GetUtcNow();
        setting.UpdatedByUserId = byUserId;

        // Dropping the request's copy stops a later DefaultAsync in this request from returning
        // the value read before the change.
        http.HttpContext?.Items.Remove(DefaultKey);
    }

    /// <summary>The language the portal writes messages in: the first code that is recognised, else the
    /// portal default.</summary>
    public async Task<string> ForAsync(CancellationToken ct, params string?[] preferences)
    {
        // Preferences are tried in the order given, and null or unrecognised codes are skipped. An
        // empty list goes straight to the portal default.
        foreach (var preference in preferences)
        {
            var language = Languages.Normalize(preference);
            if (language != null) return language;
        }

        return await DefaultAsync(ct);
    }
}
