using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;
using CustomerPortal.Services.Licensing;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Branding;

/// <summary>
/// Reads and writes branding in the <see cref="Setting"/> store, under keys
/// prefixed with <c>Branding:</c>. Never maintains a field list of its own -
/// coverage comes from reflecting <see cref="BrandingSettings"/>.
/// </summary>
public class BrandingStore
{
    /// <summary>Keys are prefixed so every branding row can be read in one query.</summary>
    private const string Prefix = "Branding:";

    /// <summary>A PNG logo, generously sized. It appears on every page.</summary>
    public const int MaxLogoBytes = 512 * 1024;

    /// <summary>A favicon is displayed at 32 px, so this is already several times over.</summary>
    public const int MaxFaviconBytes = 128 * 1024;

    private readonly AppDbContext db;
    private readonly AuditLog audit;
    private readonly BrandingCache cache;
    private readonly LicenseService licenses;
    private readonly TimeProvider clock;
    private readonly IStringLocalizer<SharedResource> L;

    /// <summary>Every property of the model - the single source of coverage.</summary>
    private static readonly PropertyInfo[] Properties =
        typeof(BrandingSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite)
            .ToArray();

    public BrandingStore(
        AppDbContext db, AuditLog audit, BrandingCache cache,
        LicenseService licenses, TimeProvider clock, IStringLocalizer<SharedResource> L)
    {
        (this.db, this.audit, this.cache, this.licenses, this.clock, this.L)
            = (db, audit, cache, licenses, clock, L);
    }

    /// <summary>The stored configuration, with missing or invalid values falling back to the defaults.</summary>
    public async Task<Brand> LoadAsync(CancellationToken ct = default)
    {
        var (settings, rows, byKey) = await ReadAsync(ct);

        // The license can name the company - then the license's name always wins
        // over the stored one.
        var license = await licenses.GetAsync(ct);
        // Only a valid license with a non-blank LicensedTo counts; an expired or blank one leaves
        // the stored name in force, and the trimmed name is what is shown and hashed.
        var licensedTo = license is { Status: LicenseStatus.Valid, License: { LicensedTo: { } to } }
            && !string.IsNullOrWhiteSpace(to) ? to.Trim() : null;
        if (licensedTo is not null) settings.CompanyName = licensedTo;

        // Every stored setting plus the license's name is the cache discriminator:
        // whatever changes those is what a page depends on. A hash rather than a
        // token or a timestamp, because it is the same in every replica.
        var version = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(
                string.Join('\n', rows.Select(r => r.Key + "=" + r.Value)) + "\nlicense=" + licensedTo)))
            [..16].ToLowerInvariant();

        return new Brand
        {
            Settings = settings,
            // A favicon may be an icon (ICO) - detected at upload either way.
            Logo = ReadImage(byKey.GetValueOrDefault(Prefix + nameof(BrandImageKind.Logo))),
            Favicon = ReadImage(byKey.GetValueOrDefault(Prefix + nameof(BrandImageKind.Favicon))),
            Version = version,
            CompanyNameFromLicense = licensedTo is not null,

            // The license's own deadline, so the brand is reloaded when it expires.
            ReloadAt = licensedTo is null ? null : license!.License!.ExpiresAt,
        };
    }

    /// <summary>Saves the settings and returns the names of the changed fields.</summary>
    public async Task<List<string>> SaveAsync(BrandingSettings settings, Guid userId,
                                              CancellationToken ct = default)
    {
        var current = (await ReadAsync(ct)).Settings;

        // While the license names the company, the field offers nothing to save -
        // the license always wins, here as on screen. Saving the ignored value
        // anyway would audit a change that never happened, and would resurface the
        // stale name as the override the moment the license is removed.
        if ((await LoadAsync(ct)).CompanyNameFromLicense)
            settings.CompanyName = current.CompanyName;

        // A palette marked Custom that matches the blue preset exactly is stored
        // as that preset, so what is shown is what is stored.
        settings.Normalize();
        // Normalize runs first, so Infer compares the cleaned colours; the order matters for an
        // exact match with the preset.
        if (settings.Style == BrandStyle.Custom && BrandStyles.Infer(settings) == BrandStyle.Blue)
            settings.Style = BrandStyle.Blue;

        // The model's checks - one truth with the editor.
        var problems = new List<ValidationResult>();
        // Validation runs after the license and preset adjustments, so it checks exactly what
        // would be stored; the last argument also validates every property, not only required
        // ones.
        if (!Validator.TryValidateObject(settings, new ValidationContext(settings), problems, true))
            throw new ArgumentException(string.Join(" ", problems.Select(p => p.ErrorMessage)), nameof(settings));

        var changed = new List<string>();
        foreach (var property in Properties)
        {
            // Both sides go through Format, so a comparison is of stored strings: an unchanged
            // value never causes a write or an audit entry.
            var before = Format(property.GetValue(current));
            var after = Format(property.GetValue(settings));
            if (before == after) continue;

            // SetAsync only stages rows; nothing reaches the database until the single
            // SaveChangesAsync below, so the fields and the audit entry are saved together.
            await SetAsync(property.Name, after, userId, ct);
            changed.Add(property.Name);
        }

        if (changed.Count > 0)
        {
            // The previous and new style are recorded only when Style itself changed, so the entry
            // says which preset was left.
            audit.Add("branding.changed", detail: changed.Contains(nameof(BrandingSettings.Style))
                ? new { fields = changed, style = current.Style.ToString(), to = settings.Style.ToString() }
                : new { fields = changed });
            await db.SaveChangesAsync(ct);
            // Invalidation follows the save, so a reload cannot cache the old values after the
            // commit.
            cache.Invalidate();
        }
        return changed;
    }

    /// <summary>
    /// Stores a logo or favicon, checking the content - serving never has to guess.
    /// </summary>
    public async Task<string?> SetImageAsync(BrandImageKind kind, byte[] content, Guid userId,
                                             CancellationToken ct = default)
    {
        var limit = kind == BrandImageKind.Logo ? MaxLogoBytes : MaxFaviconBytes;
        // An empty upload is refused with the size message too; the limit is reported in KB, e.g.
        // 512 * 1024 / 1024 = 512 for a logo.
        if (content.Length == 0 || content.Length > limit)
            return L["The image must be smaller than {0} KB.", limit / 1024];

        // Only a favicon may be an icon; a logo in ICO form is refused.
        var type = DetectImage(content, allowIcon: kind == BrandImageKind.Favicon);
        if (type is null)
            return kind == BrandImageKind.Logo
                ? L["Use a PNG, JPEG, GIF or WebP image."]
                : L["Use an ICO, PNG, JPEG, GIF or WebP image."];

        // The type comes from the content, never from the client, and precedes the base64 data so
        // ReadImage can split it at the first ';'.
        await SetAsync(kind.ToString(), $"{type};{Convert.ToBase64String(content)}", userId, ct);
        audit.Add("branding.changed", detail: new { images = new[] { kind.ToString() }, bytes = content.Length, type });
        await db.SaveChangesAsync(ct);
        cache.Invalidate();
        return null;
    }

    /// <summary>Removes the logo or the favicon - the built-in one returns.</summary>
    public async Task<bool> RemoveImageAsync(BrandImageKind kind, CancellationToken ct = default)
    {
        // The key is the enum name, matching what SetImageAsync wrote, e.g. "Branding:Logo".
        var key = Prefix + kind;
        var row = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        // Removing an image that was never stored changes nothing and writes no audit entry.
        if (row is null) return false;

        db.Settings.Remove(row);
        audit.Add("branding.changed", detail: new { removed = kind.ToString() });
        await db.SaveChangesAsync(ct);
        cache.Invalidate();
        return true;
    }

    /// <summary>
    /// The content type of an image, judged by its content - the file name is
    /// only a hint. Null when it is none of the supported formats; a favicon may
    /// also be an icon.
    /// </summary>
    public static string? DetectImage(ReadOnlySpan<byte> data, bool allowIcon = false)
    {
        if (data.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            return "image/png";
        if (data.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }))
            return "image/jpeg";
        if (data.StartsWith("GIF87a"u8) || data.StartsWith("GIF89a"u8))
            return "image/gif";
        // The length check guards the slice: WebP needs 12 bytes, "RIFF", a four-byte size, then
        // "WEBP".
        if (data.Length >= 12 && data.StartsWith("RIFF"u8) && data.Slice(8, 4).SequenceEqual("WEBP"u8))
            return "image/webp";
        // ICO is tested last and only when allowed, so an icon upload for a logo falls through to
        // null.
        if (allowIcon && data.StartsWith(new byte[] { 0x00, 0x00, 0x01, 0x00 }))
            return "image/x-icon";
        return null;
    }

    private async Task SetAsync(string name, string value, Guid userId, CancellationToken ct)
    {
        var key = Prefix + name;
        // SingleOrDefaultAsync throws if two rows ever share a key; a new row is added only when
        // none exists.
        var row = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (row is null)
        {
            row = new Setting { Key = key };
            db.Settings.Add(row);
        }
        row.Value = value;
        row.UpdatedAt = clock.GetUtcNow();
        row.UpdatedByUserId = userId;
    }

    /// <summary>The raw stored rows and the parsed settings - the editor needs both.</summary>
    private async Task<(BrandingSettings Settings, List<Setting> Rows, Dictionary<string, string> ByKey)> ReadAsync(
        CancellationToken ct)
    {
        // Rows are ordered by key so the version hash is the same for the same settings whatever
        // order the database returns them in.
        var rows = await db.Settings.AsNoTracking()
            .Where(s => s.Key.StartsWith(Prefix))
            .OrderBy(s => s.Key)
            .ToListAsync(ct);
        // ToDictionary throws on a duplicate key, which the unique key per setting rules out.
        var byKey = rows.ToDictionary(r => r.Key, r => r.Value);

        var settings = new BrandingSettings();
        foreach (var property in Properties)
        {
            // A value that does not parse leaves the default - one bad row never
            // takes the whole brand down.
            if (byKey.TryGetValue(Prefix + property.Name, out var stored) && stored is not null
                && Parse(property.PropertyType, stored) is { } value)
                property.SetValue(settings, value);
        }

        // A colour that is not #RRGGBB falls back to the model's default.
        var fallback = new BrandingSettings();
        // Colours are checked after parsing, since a string always parses; an invalid stored
        // colour is replaced by the model's default, not kept.
        settings.PrimaryColor = Hex(settings.PrimaryColor, fallback.PrimaryColor);
        settings.HeaderBackground = Hex(settings.HeaderBackground, fallback.HeaderBackground);
        settings.HeaderText = Hex(settings.HeaderText, fallback.HeaderText);
        settings.PageBackground = Hex(settings.PageBackground, fallback.PageBackground);

        // The model's default - blue - would otherwise stand in for an unknown
        // palette (one from an older release, or one that is corrupt), and a
        // preset selected anyway would then ask to overwrite it.
        if (!byKey.TryGetValue(Prefix + nameof(BrandingSettings.Style), out var style)
            || style is null || Parse(typeof(BrandStyle), style) is null)
            settings.Style = BrandStyles.Infer(settings);

        // The raw rows are returned alongside the parsed settings because the version hash is
        // built from what is stored, not from the fallbacks.
        return (settings, rows, byKey);
    }

    /// <summary>
    /// Keeps a hex colour and falls back otherwise - #RRGGBB exactly, never an
    /// alpha or a colour name.
    /// </summary>
    internal static string Hex(string value, string fallback)
        => System.Text.RegularExpressions.Regex.IsMatch(value, "^#[0-9a-fA-F]{6}$")
            ? value : fallback;

    private static BrandImage? ReadImage(string? stored)
    {
        // A missing row gives -1 and a leading ';' gives 0, so both return null; the stored form
        // is "type;base64" with a non-empty type before the first ';'.
        var split = stored?.IndexOf(';') ?? -1;
        if (split <= 0) return null;
        try
        {
            // A stored value whose base64 is corrupt yields no image rather than an exception, so
            // a bad row leaves the built-in image in place.
            return new BrandImage(Convert.FromBase64String(stored![(split + 1)..]), stored[..split]);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>How a value is stored - invariant, whatever the culture.</summary>
    private static string? Format(object? value) => value switch
    {
        null => null,
        bool b => b ? "true" : "false",
        Enum e => e.ToString(),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    private static object? Parse(Type type, string stored)
    {
        // bool.TryParse accepts "true" and "false" in any case, matching what Format writes.
        if (type == typeof(bool)) return bool.TryParse(stored, out var b) ? b : null;

        // Enum.IsDefined rejects numbers outside the enum, so a stored "42" cannot become an
        // undefined font.
        if (type == typeof(BrandFont))
            return Enum.TryParse<BrandFont>(stored, out var font) && Enum.IsDefined(font)
                ? font : null;

        // Enum.TryParse accepts a bare number, so numbers are refused too: the
        // contract is the name.
        if (type == typeof(BrandStyle))
            return Enum.TryParse<BrandStyle>(stored, out var style) && Enum.IsDefined(style)
                && !int.TryParse(stored, out _) ? style : null;

        // Any other property is treated as a string; a property of another type would reach
        // SetValue with a string and fail.
        return stored;   // a string
    }
}
