/*
 * Serves an owner-only admin page for the KVK Dataservice connection: price and package settings,
 * the portal's client certificate per environment, KVK's pinned certificate bundles, a public-key
 * download and a test call. A GET fills the page's public properties through LoadAsync from the
 * settings store, the Windows store wrapper and the dataservice. Every POST handler follows one
 * pattern: validate input, change state through KvkDataserviceSettingsStore, add an audit entry,
 * call SaveChangesAsync, put the outcome in the TempData Message or Error, and redirect. The
 * redirect often goes to a page fragment such as "certificates", so the browser returns to the
 * section just used.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Kvk.Dataservice;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.KvkDataservice;

/// <summary>KVK Dataservice – Integrations. An owner sets the portal's certificate per environment (chosen from the server's Windows certificate store, uploaded as a .pfx, or removed), manages KVK's own certificates and can make a test call. The private key never reaches the browser.</summary>
[Authorize(Policy = "Owner")]
[RequestSizeLimit(5 * 1024 * 1024 + 256 * 1024)]
[RequestFormLimits(MultipartBodyLengthLimit = 5 * 1024 * 1024 + 256 * 1024)]
public class IndexModel : PageModel
{
    // PFX files are a few kilobytes; 100 KB is far above that and a clear cap.
    public const int MaxPfxBytes = 100 * 1024;

    /// <summary>
    /// Audit event names. They are shared by the handlers that change general settings, the
    /// portal's own certificate and KVK's pinned bundles.
    /// </summary>
    public const string SettingsChangedEvent = "settings.kvk_dataservice_changed";
    public const string CertificateChangedEvent = "settings.kvk_dataservice_certificate_changed";
    public const string KvkCertificatesChangedEvent = "settings.kvk_dataservice_kvk_certificates_changed";

    private readonly AppDbContext _db;
    private readonly KvkDataserviceSettingsStore _store;
    /// <summary>
    /// Fully qualified because inside this namespace the bare name KvkDataservice resolves to the
    /// namespace itself, not to the service class.
    /// </summary>
    private readonly CustomerPortal.Services.Kvk.Dataservice.KvkDataservice _dataservice;
    private readonly IServerCertificateStore _windowsStore;
    private readonly BrandingCache _branding;
    private readonly AuditLog _audit;
    private readonly TimeProvider _clock;
    private readonly IStringLocalizer<SharedResource> _L;

    public IndexModel(
        AppDbContext db,
        KvkDataserviceSettingsStore store,
        CustomerPortal.Services.Kvk.Dataservice.KvkDataservice dataservice,
        IServerCertificateStore windowsStore,
        BrandingCache branding,
        AuditLog audit,
        TimeProvider clock,
        IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _store = store;
        _dataservice = dataservice;
        _windowsStore = windowsStore;
        _branding = branding;
        _audit = audit;
        _clock = clock;
        _L = L;
        // Properties start non-null so the view can render them before LoadAsync runs.
        Current = new();
        StoreCertificates = [];
        Usage = [];
        // Both environments are seeded with empty lists so the view can index either key without a
        // KeyNotFoundException, even when a bundle is empty.
        KvkCertificates = new()
        {
            [KvkDataserviceEnvironment.Test] = [],
            [KvkDataserviceEnvironment.Production] = [],
        };
    }

    /// <summary>
    /// TempData keeps these across the redirect that ends each POST, so the next GET can show the
    /// outcome once.
    /// </summary>
    [TempData] public string? Message { get; set; }
    [TempData] public string? Error { get; set; }

    public KvkDataserviceSettings Current { get; private set; }
    public KvkCertificateInfo? TestCertificate { get; private set; }
    public KvkCertificateInfo? ProductionCertificate { get; private set; }
    public List<KvkCertificateInfo> StoreCertificates { get; private set; }
    public List<KvkUsageMonth> Usage { get; private set; }
    public Dictionary<KvkDataserviceEnvironment, List<KvkCertificateRow>> KvkCertificates { get; }
    public DateTimeOffset Now { get; private set; }

    public async Task OnGetAsync() => await LoadAsync();

    public async Task<IActionResult> OnPostAsync(KvkDataserviceEnvironment environment, string? price, bool packageRequested, bool testKeySent, bool productionKeySent)
    {
        // An undefined enum value posted from the form falls back to Test rather than being stored
        // as is.
        if (!Enum.IsDefined(environment))
            environment = KvkDataserviceEnvironment.Test;
        var existing = await _store.GetAsync(HttpContext.RequestAborted);
        // Starts from the stored price, so an empty price field keeps the current amount
        // unchanged.
        var amount = existing.PricePerRequest;
        // Normalises before parsing. "€ 2,95" becomes "2,95" after removing the sign and trimming,
        // then "2.95", and parses under the invariant culture to 2.95. "1.234,50" becomes
        // "1.234.50" and fails, as do negative amounts and amounts above 1000.
        if (!string.IsNullOrWhiteSpace(price) && (!decimal.TryParse(
                price.Replace("€", "").Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out amount)
            || amount < 0 || amount > 1000))
        {
            Error = _L["Fill in the price per request as an amount, like 2,95."];
            return RedirectToPage();
        }
        // The amount is rounded to cents before saving, so 2.954 is stored as 2.95. The store
        // returns the changed items, and an empty result means nothing differed.
        var changed = await _store.SaveAsync(environment, Math.Round(amount, 2), packageRequested,
            testKeySent, productionKeySent, UserId(), HttpContext.RequestAborted);
        // Only a real change is audited, so saving an unchanged form leaves no audit entry.
        if (changed.Count > 0)
        {
            _audit.Add(SettingsChangedEvent, payload: new { changed, environment = environment.ToString(), pricePerRequest = Math.Round(amount, 2) });
            await _db.SaveChangesAsync();
        }
        // Reads the settings again after the save to see whether the production slot has a
        // certificate yet. The warning appears only when production was just chosen and its slot
        // is empty.
        var productionNeedsKey = environment == KvkDataserviceEnvironment.Production
            && !(await _store.GetAsync()).Production.IsSet;
        Message = productionNeedsKey
            ? _L["Saved. Production has no certificate yet: the fetch buttons stay hidden until it has one."]
            : _L["Saved."];
        return RedirectToPage();
    }

    /// <summary>Use a certificate from the server's Windows certificate store (step 2a).</summary>
    public async Task<IActionResult> OnPostUseStoreAsync(KvkDataserviceEnvironment environment, string thumbprint)
    {
        // A blank thumbprint skips the lookup. A using declaration on a null value is allowed, and
        // the found certificate is disposed when the handler ends.
        using var certificate = string.IsNullOrWhiteSpace(thumbprint) ? null : _windowsStore.Find(thumbprint);
        if (certificate == null)
        {
            Error = _L["That certificate is not in the server's certificate store (any more)."];
            return RedirectToPage(null, null, "certificates");
        }
        // The last argument tells the check whether the production rules apply. An unusable
        // certificate is never stored, and its problems are listed in the error.
        var check = KvkCertificateCheck.Check(certificate, _clock.GetUtcNow(), environment == KvkDataserviceEnvironment.Production);
        if (!check.Usable)
        {
            Error = _L["This certificate can't be used: {0}", Texts(check.Problems)];
            return RedirectToPage(null, null, "certificates");
        }
        // Only after the check passes is the certificate stored, the change audited and the
        // context saved.
        await _store.UseWindowsCertificateAsync(environment, certificate, UserId(), HttpContext.RequestAborted);
        _audit.Add(CertificateChangedEvent, payload: new { environment = environment.ToString(), source = "Windows certificate store", thumbprint = certificate.Thumbprint, check.NotAfter, keySize = check.KeySize });
        await _db.SaveChangesAsync();
        Message = _L["The certificate is saved for {0}. Next: send its public key to KVK (step 3).", _L[EnvironmentName(environment)]];
        return RedirectToPage(null, null, "certificates");
    }

    /// <summary>Upload a .pfx that ships the private key (step 2b).</summary>
    public async Task<IActionResult> OnPostUploadAsync(KvkDataserviceEnvironment environment, IFormFile? pfx, string? password)
    {
        // Size limits are checked before the upload is read into memory: empty files and files
        // over MaxPfxBytes are refused.
        if (pfx == null || pfx.Length == 0 || pfx.Length > MaxPfxBytes)
        {
            Error = _L["Choose the certificate as a .pfx or .p12 file (with its private key), at most 100 KB."];
            return RedirectToPage(null, null, "certificates");
        }
        byte[] bytes;
        using (var memory = new MemoryStream())
        {
            await pfx.CopyToAsync(memory);
            bytes = memory.ToArray();
        }
        try
        {
            X509Certificate2 certificate;
            // An empty password is passed as null, both here and when storing. A
            // CryptographicException here means a wrong password or not a PFX.
            try { certificate = KvkCertificateCheck.LoadPfx(bytes, string.IsNullOrEmpty(password) ? null : password); }
            catch (CryptographicException)
            {
                Error = _L["The file could not be opened: check that it is a .pfx with its private key, and the password."];
                return RedirectToPage(null, null, "certificates");
            }
            // Disposes the loaded certificate once it has been checked and stored; the raw bytes
            // are handed to the store separately.
            using (certificate)
            {
                var check = KvkCertificateCheck.Check(certificate, _clock.GetUtcNow(), environment == KvkDataserviceEnvironment.Production);
                if (!check.Usable)
                {
                    Error = _L["This certificate can't be used: {0}", Texts(check.Problems)];
                    return RedirectToPage(null, null, "certificates");
                }
                await _store.UseUploadedCertificateAsync(environment, bytes, string.IsNullOrEmpty(password) ? null : password, certificate, UserId(), HttpContext.RequestAborted);
                _audit.Add(CertificateChangedEvent, payload: new { environment = environment.ToString(), source = "Uploaded .pfx", thumbprint = certificate.Thumbprint, check.NotAfter, keySize = check.KeySize });
                await _db.SaveChangesAsync();
            }
        }
        finally
        {
            // The bytes hold the private key; wipe them once done.
            CryptographicOperations.ZeroMemory(bytes);
        }
        // Reached only when the store and audit succeeded. The finally block has already wiped the
        // bytes, even on the early error returns inside the try.
        Message = _L["The certificate is saved for {0}. Next: send its public key to KVK (step 3).", _L[EnvironmentName(environment)]];
        return RedirectToPage(null, null, "certificates");
    }

    /// <summary>Add certificates to KVK's chain bundle for one environment. Additive: each
    /// environment carries its own certificate, so uploading the test environment's leaf does
    /// not turn the pinning OFF in <em>production</em>.</summary>
    public async Task<IActionResult> OnPostKvkCertificatesAsync(List<IFormFile>? files)
    {
        // Zero-length entries, such as an empty file input, are dropped before counting.
        files = files?.Where(f => f.Length > 0).ToList();
        if (files is not { Count: > 0 })
        {
            Error = _L["Choose the two ZIP files from KVK's page, or the certificate files in them."];
            return RedirectToPage(null, null, "kvk-certificates");
        }
        // Caps the total at 5 MB and at most 50 files. The message speaks only of size, but too
        // many files gets it as well.
        if (files.Sum(f => f.Length) > 5 * 1024 * 1024 || files.Count > 50)
        {
            Error = _L["The files are too large: at most 5 MB together."];
            return RedirectToPage(null, null, "kvk-certificates");
        }
        // Buffers every file as a name and bytes pair, because KvkCertificateDrop.Sort works on
        // in-memory content.
        var files_ = new List<(string Name, byte[] Bytes)>();
        foreach (var file in files)
        {
            using var memory = new MemoryStream();
            await file.CopyToAsync(memory, HttpContext.RequestAborted);
            files_.Add((file.FileName, memory.ToArray()));
        }
        // Sort decides per environment which certificates belong to it. On failure, Error is a
        // resource key and ErrorArgs its format arguments.
        var sorted = KvkCertificateDrop.Sort(files_);
        if (!sorted.Ok)
        {
            Error = _L[sorted.Error!, sorted.ErrorArgs.Cast<object>().ToArray()];
            return RedirectToPage(null, null, "kvk-certificates");
        }
        // Each environment's certificate travels with its own leaf. A drop without a file for an
        // environment's leaf leaves that environment's bundle alone, because deleting it would
        // make that environment stop verifying KVK's server at all.
        var culture = _L.FormatCulture();
        var messages = new List<string>();
        foreach (var environment in new[] { KvkDataserviceEnvironment.Test, KvkDataserviceEnvironment.Production })
        {
            if (!sorted.Sets.TryGetValue(environment, out var set)) continue;
            // Checks whether a bundle already existed before it is overwritten, so the audit can
            // record whether an existing set was replaced.
            var wasPinned = !(await _store.KvkCertificatesAsync(environment, HttpContext.RequestAborted)).IsEmpty;
            await _store.SetKvkCertificatesAsync(environment, set.Certificates, UserId(), HttpContext.RequestAborted);
            // The audit records per environment the files used, the files ignored and each
            // certificate's name, kind, thumbprint and UTC expiry.
            _audit.Add(KvkCertificatesChangedEvent, payload: new
            {
                environment = environment.ToString(),
                pinned = true,
                replacedAnExistingSet = wasPinned,
                files = sorted.Files[environment],
                ignoredFiles = sorted.Ignored,
                certificates = set.Certificates.Select(c => new
                {
                    name = KvkCertificateSet.CommonName(c.SubjectName),
                    kind = KvkCertificateSet.KindOf(c).ToString(),
                    thumbprint = c.Thumbprint,
                    notAfter = new DateTimeOffset(c.NotAfter.ToUniversalTime(), TimeSpan.Zero),
                }).ToList(),
            });
            // The message shows the earliest expiry in the set, because the bundle stays complete
            // only until its first certificate runs out.
            var earliest = set.EarliestExpiring.NotAfter;
            // The expiry is made a UTC offset, shown in the server's local time and formatted in
            // the localizer's culture, for example "3 March 2027".
            var date = new DateTimeOffset(earliest.ToUniversalTime(), TimeSpan.Zero).ToLocalTime().ToString("d MMMM yyyy", culture);
            messages.Add(set.Certificates.Count == 1
                ? _L["{0}: 1 certificate, valid until {1}.", _L[DropName(environment)], date]
                : _L["{0}: {1} certificates, valid until {2}.", _L[DropName(environment)], set.Certificates.Count, date]);
        }
        // One save covers both environments' bundles and audit entries.
        await _db.SaveChangesAsync();
        Message = string.Join(" ", messages);
        return RedirectToPage(null, null, "kvk-certificates");
    }

    /// <summary>
    /// Label for a drop's environment, worded to match how the two sets are named, as opposed to
    /// EnvironmentName used elsewhere.
    /// </summary>
    public static string DropName(KvkDataserviceEnvironment e) =>
        e == KvkDataserviceEnvironment.Production ? "Production" : "PREPROD (test)";

    /// <summary>Remove one environment's pinned certificates. Its server certificate is then
    /// checked by Windows only; the other environment and the portal's own certificate are
    /// untouched.</summary>
    public async Task<IActionResult> OnPostRemoveKvkCertificatesAsync(KvkDataserviceEnvironment environment)
    {
        // An undefined environment value changes nothing and returns to the page without a
        // message.
        if (!Enum.IsDefined(environment)) return RedirectToPage();
        // The old bundle is read first so the audit can list the thumbprints that were removed.
        var old = await _store.KvkCertificatesAsync(environment, HttpContext.RequestAborted);
        // Passing null as the set clears the bundle for this environment only.
        await _store.SetKvkCertificatesAsync(environment, null, UserId(), HttpContext.RequestAborted);
        _audit.Add(KvkCertificatesChangedEvent, payload: new
        {
            environment = environment.ToString(), unpinned = true,
            removed = old.Certificates.Select(c => c.Thumbprint).ToList(),
        });
        await _db.SaveChangesAsync();
        Message = _L["KVK's certificates for {0} are removed. The portal now trusts KVK's server through Windows only.", _L[EnvironmentName(environment)]];
        return RedirectToPage(null, null, "kvk-certificates");
    }

    /// <summary>Remove the portal's own certificate for one environment (step 2).</summary>
    public async Task<IActionResult> OnPostRemoveAsync(KvkDataserviceEnvironment environment)
    {
        // Clears only the portal's own certificate slot. KVK's pinned bundle for this environment
        // is left alone.
        await _store.ClearAsync(environment, UserId(), HttpContext.RequestAborted);
        _audit.Add(CertificateChangedEvent, payload: new { environment = environment.ToString(), removed = true });
        await _db.SaveChangesAsync();
        Message = _L["The certificate for {0} is removed from the portal.", _L[EnvironmentName(environment)]];
        return RedirectToPage(null, null, "certificates");
    }

    /// <summary>Download the public key of an environment's certificate as a text file named
    /// after the application, to send to KVK.</summary>
    public async Task<IActionResult> OnGetPublicKeyAsync(KvkDataserviceEnvironment environment)
    {
        // LoadAsync yields null when the stored certificate can't be read; the user then gets an
        // error instead of a file.
        using var certificate = await _store.LoadAsync(environment, HttpContext.RequestAborted);
        if (certificate == null)
        {
            Error = _L["The certificate for this environment could not be read (removed from the Windows certificate store, or the portal's keys were restored without it). An owner chooses it again under Integrations > KVK Dataservice."];
            return RedirectToPage();
        }
        // The application's display name comes from branding and is used by PublicKeyFile, along
        // with today's date.
        var application = (await _branding.GetAsync(HttpContext.RequestAborted)).DisplayName;
        // The file is made with today's date.
        var (fileName, content) = KvkCertificateCheck.PublicKeyFile(certificate, application, DateOnly.FromDateTime(_clock.GetLocalNow().DateTime));
        _audit.Add("kvk_dataservice.public_key_downloaded", payload: new { environment = environment.ToString(), certificate.Thumbprint });
        await _db.SaveChangesAsync();
        // The text file goes to the browser as plain text under the name PublicKeyFile chose.
        return File(Encoding.ASCII.GetBytes(content), "text/plain", fileName);
    }

    /// <summary>A test call against the chosen environment with a KvK number. In production
    /// this is a paid request, so a number must be filled in there.</summary>
    public async Task<IActionResult> OnPostTestAsync(string? number)
    {
        // The test uses the environment stored in the settings, not one posted with the form.
        var current = await _store.GetAsync(HttpContext.RequestAborted);
        if (!current.IsConfigured)
        {
            Error = _L["No certificate is set for this environment. An owner chooses one under Integrations > KVK Dataservice."];
            return RedirectToPage(null, null, "test");
        }
        if (string.IsNullOrWhiteSpace(number))
        {
            // An empty number is refused in production, because every production call is paid.
            if (current.Environment == KvkDataserviceEnvironment.Production)
            {
                Error = _L["In production a test is a real, paid request: fill in a KvK number, for example your own office's."];
                return RedirectToPage(null, null, "test");
            }
            // In the test environment an empty field falls back to a fixed KvK number, so a test
            // can run with nothing filled in.
            number = "90004604";
        }
        // The actor's display name comes from the Users table, with the identity name as fallback
        // when no row or name is found.
        var actorName = await _db.Users.AsNoTracking().Where(u => u.Id == UserId())
            .Select(u => u.DisplayName).SingleOrDefaultAsync() ?? User.Identity?.Name;
        var fetched = await _dataservice.FetchInschrijvingAsync(number, null, "connection-test", UserId(), actorName, HttpContext.RequestAborted);
        // The message gives the error's code and explanation, not only what KVK says.
        if (fetched.Ok)
            Message = _L["The connection works. KVK delivered the details of {0} (KvK number {1}).", fetched.Inschrijving!.Name ?? "?", fetched.Inschrijving.KvkNumber ?? number];
        else
        {
            // Ok was false, so Error is expected to be set here.
            var error = fetched.Error!;
            // Explanation is a resource key. When an HTTP status is known it is passed as the
            // format argument, so the text can name it.
            var status = error.HttpStatus is { } s ? _L[error.Explanation, s].Value : _L[error.Explanation].Value;
            // KVK's own text is appended only when the response carried one.
            Error = _L["The connection test failed ({0}): {1}", error.Code, status]
                + (error.KvkText is { } text ? " " + _L["KVK says: {0}", text] : "");
        }
        return RedirectToPage(null, null, "test");
    }

    /// <summary>The environment's name as shown ("Test (PREPROD)" or "Production").</summary>
    public static string EnvironmentName(KvkDataserviceEnvironment e) =>
        e == KvkDataserviceEnvironment.Production ? "Production" : "Test (PREPROD)";

    /// <summary>One of KVK's certificates, as they appear in the table.</summary>
    public sealed record KvkCertificateRow(string Name, KvkCertificateKind Kind, string IssuerName, DateTimeOffset NotAfter, string Thumbprint);

    /// <summary>
    /// Localises each check problem with its argument, or an empty string when it has none, and
    /// joins them with spaces into one sentence.
    /// </summary>
    private string Texts(IEnumerable<CertText> texts) =>
        string.Join(" ", texts.Select(t => (string)_L[t.Text, t.Arg ?? ""]));

    /// <summary>
    /// Fills every property the page shows. It reads the settings, both KVK bundles, both portal
    /// certificates, the Windows store list and the usage figures.
    /// </summary>
    private async Task LoadAsync()
    {
        Current = await _store.GetAsync(HttpContext.RequestAborted);
        // One timestamp is taken for all checks on the page, so every certificate's validity is
        // judged against the same moment.
        var now = _clock.GetUtcNow();
        Now = now;
        // The environments' KVK bundles, each split into its server and its intermediate
        // certificates, with what each is. An expired one is shown because an owner removes
        // certificates out of the table, not because they disappear on their own.
        foreach (var environment in new[] { KvkDataserviceEnvironment.Test, KvkDataserviceEnvironment.Production })
        {
            var set = await _store.KvkCertificatesAsync(environment, HttpContext.RequestAborted);
            // Rows are ordered server first, then intermediate, then any other kind. OrderBy is
            // stable, so rows of the same kind keep their bundle order.
            KvkCertificates[environment] = [.. set.Certificates.Select(c => new KvkCertificateRow(
                KvkCertificateSet.CommonName(c.SubjectName), KvkCertificateSet.KindOf(c),
                KvkCertificateSet.CommonName(c.IssuerName), new DateTimeOffset(c.NotAfter.ToUniversalTime(), TimeSpan.Zero), c.Thumbprint))
                .OrderBy(r => r.Kind == KvkCertificateKind.Server ? 0 : r.Kind == KvkCertificateKind.Intermediate ? 1 : 2)];
        }
        // Only slots marked as set are loaded. When loading still yields null, that environment's
        // property is left null.
        foreach (var environment in new[] { KvkDataserviceEnvironment.Test, KvkDataserviceEnvironment.Production })
            if (Current.Slot(environment).IsSet)
                using (var certificate = await _store.LoadAsync(environment, HttpContext.RequestAborted))
                {
                    // The production flag applies the same production rules used when the
                    // certificate was chosen.
                    var info = certificate == null ? null : KvkCertificateCheck.Check(certificate, now, environment == KvkDataserviceEnvironment.Production);
                    if (environment == KvkDataserviceEnvironment.Test)
                        TestCertificate = info;
                    else
                        ProductionCertificate = info;
                }
        // Each certificate from the Windows store is disposed right after its check; only the
        // resulting info is kept. All are checked without the production rules.
        foreach (var certificate in _windowsStore.List())
            using (certificate) StoreCertificates.Add(KvkCertificateCheck.Check(certificate, now, false));
        // Sorted by subject, ignoring case, so the choice list has a stable order.
        StoreCertificates = [.. StoreCertificates.OrderBy(c => c.Subject, StringComparer.OrdinalIgnoreCase)];
        // Usage figures for the page come from the dataservice; the argument 2 is passed as is.
        Usage = await _dataservice.UsageAsync(2, HttpContext.RequestAborted);
    }

    /// <summary>
    /// Reads the NameIdentifier claim as a Guid. Guid.Parse throws if the claim is missing or is
    /// not a Guid.
    /// </summary>
    private Guid UserId() => Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);
}
