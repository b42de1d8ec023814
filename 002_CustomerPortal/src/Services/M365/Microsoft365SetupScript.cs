using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.M365;

// Builds the PowerShell script an administrator runs to connect a tenant to the portal: the
// embedded template with the tenant settings, the portal's certificates, the advisors' mailboxes
// and the sign-in details filled in as quoted literals.
public partial class Microsoft365SetupScript
{
    private readonly MicrosoftSettingsStore _settingsStore;
    private readonly GraphCertificateStore _certificates;
    private readonly AppDbContext _db;
    private readonly TimeProvider _clock;
    private readonly IOptions<PortalOptions> _portal;
    private readonly IHttpContextAccessor _http;
    private readonly AdvisorMail _advisorMail;

    // The application's name, as written into the script.
    public const string AppName = "CustomerPortal";
    public const string FileName = "customerportal-microsoft365-setup.ps1";

    // The file name for the script that runs only the Exchange step.
    public const string ExchangeFileName = "customerportal-exchange-step.ps1";

    public Microsoft365SetupScript(MicrosoftSettingsStore settingsStore, GraphCertificateStore certificates, AppDbContext db, TimeProvider clock, IOptions<PortalOptions> portal, IHttpContextAccessor http, AdvisorMail advisorMail)
    {
        _settingsStore = settingsStore;
        _certificates = certificates;
        _db = db;
        _clock = clock;
        _portal = portal;
        _http = http;
        _advisorMail = advisorMail;
    }

    // exchangeStepFor is set when the script should run only the Exchange step for an app that
    // is already consented; its app and service principal ids are written into the script.
    public async Task<string> BuildAsync(CancellationToken ct = default, (string AppId, string ServicePrincipalId)? exchangeStepFor = null)
    {
        var settings = await _settingsStore.GetAsync(ct);
        var credentials = await _db.GraphCredentials.AsNoTracking().ToListAsync(ct);

        // Every certificate that still works, oldest first. Retired ones are left out on purpose.
        var current = new List<string>();
        // Retired certificates are excluded here and listed separately below by thumbprint.
        foreach (var c in credentials.Where(c => c.Status != GraphCredentialStatus.Retired).OrderBy(c => c.CreatedAt))
        {
            try
            {
                var exported = await _certificates.ExportPublicAsync(c.Id, ct);
                // Item1 is the public part that is embedded in the script as Base64.
                current.Add(Convert.ToBase64String(exported.Value.Item1));
            }
            catch (CryptographicException)
            {
                // This certificate can no longer be read, so it is left out of the script.
            }
        }

        // No usable certificate: generate one so the script always has something to register.
        if (current.Count == 0)
        {
            // Runs only when every certificate is retired or unreadable, so a certificate can be
            // created as a side effect of downloading the script.
            var generated = await _certificates.GenerateAsync(ct);
            var exported = await _certificates.ExportPublicAsync(generated.Id, ct);
            current.Add(Convert.ToBase64String(exported.Value.Item1));
        }

        // The active account managers' mailboxes for the Exchange step, normalised, without
        // duplicates and sorted, written into the script as a literal list.
        var managers = (await _db.AccountManagers.AsNoTracking()
                .Where(m => m.IsActive).Select(m => m.Email).ToListAsync(ct))
            .Select(e => e.Trim().ToLowerInvariant()).Where(RecentEmails.IsSafeAddress)
            .Distinct()
            .Order(StringComparer.Ordinal).ToList();

        // The group advisors are kept in; a default name when the stored one is not valid.
        var groupName = await _advisorMail.GroupNameAsync(ct);
        // A name that fails validation is never written into the script; the fixed default takes
        // its place.
        var advisorGroup = AdvisorMail.IsValidGroupName(groupName) ? groupName : "Portal advisors";

        var retired = credentials.Where(c => c.Status == GraphCredentialStatus.Retired).Select(c => c.Thumbprint);

        // The sign-in callback the portal itself uses, derived the same way MicrosoftSignIn derives
        // it so the script and the portal can never disagree about where sign-in returns to.
        var redirectUri = MicrosoftSignIn.RedirectUri(_portal.Value.PublicBaseUrl, _http.HttpContext?.Request);
        // Anything that is not an absolute https URI becomes an empty string, so the script
        // receives '' instead of an unusable callback.
        if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirectUriParsed)
            || redirectUriParsed.Scheme != Uri.UriSchemeHttps)
        {
            redirectUri = "";
        }

        // The SharePoint library used for backups, read at generation time so the script
        // matches the current setting.
        var backupLibrary = await BackupLibraryAsync(_db, ct);

        // Every {{Name}} placeholder in the template needs a key here; an unknown name throws
        // KeyNotFoundException while the script is built.
        var values = new Dictionary<string, string>
        {
            ["BackupLibrary"] = Quote(backupLibrary),
            ["BackupLibraryText"] = CommentText(backupLibrary),
            ["Generated"] = _clock.GetUtcNow().ToString("yyyy-MM-dd HH:mm 'UTC'"),

            // Typed values repeated in the script's comments, stripped of what could end a comment.
            ["SiteUrlText"] = CommentText(settings.SiteUrl),
            ["SenderMailboxText"] = CommentText(settings.SenderMailbox),

            // Written into the script as quoted literals, never executed. Quote doubles the apostrophe
            // and the curly quotes that PowerShell also reads as quotes.
            ["TenantId"] = Quote(settings.TenantId),
            ["ClientId"] = Quote(settings.ClientId),
            ["AppName"] = Quote(AppName),
            ["SiteUrl"] = Quote(settings.SiteUrl),
            ["SenderMailbox"] = Quote(settings.SenderMailbox),
            ["Certificates"] = string.Join(", ", current.Select(Quote)),
            ["OldThumbprints"] = string.Join(", ", retired.Select(Quote)),
            ["ManagerMailboxes"] = string.Join(", ", managers.Select(Quote)),
            // Sign-in section: the callback the portal will use, its scopes and the advisor group.
            ["RedirectUri"] = Quote(redirectUri),
            ["RedirectUriText"] = CommentText(redirectUri),
            ["SignInScopes"] = string.Join(", ", MicrosoftSignIn.Scopes.Select(Quote)),
            ["AdvisorGroupName"] = Quote(advisorGroup),
            ["AdvisorGroupNameText"] = CommentText(advisorGroup),

            // Exchange-only run: the app and service principal the Exchange step works with.
            ["ExchangeOnly"] = exchangeStepFor.HasValue ? "$true" : "$false",
            ["AppId"] = Quote(exchangeStepFor?.AppId),
            ["ServicePrincipalId"] = Quote(exchangeStepFor?.ServicePrincipalId),
        };

        // The resource name must match the embedded template's manifest name, or the stream is
        // null and the next line throws.
        using var stream = typeof(Microsoft365SetupScript).Assembly
            .GetManifestResourceStream("CustomerPortal.Microsoft365Setup.ps1")!;
        using var reader = new StreamReader(stream);

        // Placeholders are replaced in a single pass, so a value containing {{...}} is never
        // expanded again.
        var script = Placeholder().Replace(await reader.ReadToEndAsync(ct),
            m => values[m.Groups[1].Value]);

        // CRLF throughout, the line ending Windows tools expect in a .ps1 file.
        return script.ReplaceLineEndings("\r\n");
    }

    public static async Task<string> BackupLibraryAsync(AppDbContext db, CancellationToken ct = default)
    {
        const string key = "Backup:SharePointLibrary";
        // Trimmed before validation, so surrounding spaces never count toward the 100-character
        // limit.
        var value = (await db.Settings.AsNoTracking()
            .Where(s => s.Key == key).Select(s => s.Value).SingleOrDefaultAsync(ct))?.Trim();

        // Only a name free of the characters SharePoint refuses in a library name is used.
        return !string.IsNullOrEmpty(value) && value.Length <= 100
            && value.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|', '#', '%', '\'']) < 0
            && !value.Any(char.IsControl)
            ? value
            : "Portal-backups";
    }

    // A UTF-8 BOM, so Windows PowerShell reads the script as UTF-8 instead of
    // whatever code page it defaults to.
    public static byte[] Encode(string script)
    {
        var bom = Encoding.UTF8.GetPreamble();
        var body = Encoding.UTF8.GetBytes(script);
        // The BOM comes first, then the body, so three bytes precede the script text.
        var buffer = new byte[bom.Length + body.Length];
        bom.CopyTo(buffer, 0);
        body.CopyTo(buffer, bom.Length);
        return buffer;
    }

    private static readonly char[] CurlyQuotes = ['‘', '’', '‚', '‛'];

    // A typed value for a comment line: control characters and anything that could close a
    // block comment are dropped.
    public static string CommentText(string value) => new((value ?? "").Trim()
        .Where(c => !char.IsControl(c) && c is not ('#' or '<' or '>')).ToArray());

    // A single-quoted PowerShell literal: every apostrophe and curly single quote is doubled.
    public static string Quote(string? value)
    {
        var text = new StringBuilder("'");
        // Null or whitespace gives ''. A value such as O'Brien becomes 'O''Brien', which
        // PowerShell reads back as O'Brien.
        foreach (var c in (value ?? "").Trim())
        {
            text.Append(c);
            if (c is '\'' || CurlyQuotes.Contains(c))
            {
                text.Append(c);
            }
        }

        return text.Append('\'').ToString();
    }

    /// <summary>
    /// \w+ means only letters, digits and underscores name a placeholder; any other {{...}} in the
    /// template is left as it is.
    /// </summary>
    [GeneratedRegex(@"\{\{(\w+)\}\}")]
    private static partial Regex Placeholder();
}
