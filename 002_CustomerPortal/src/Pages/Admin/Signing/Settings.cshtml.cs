using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Signing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Pages.Admin.Signing;

/// <summary>
/// The document signing setup. One screen with three ways to set up
/// the certificate that seals documents:
///
/// • A certificate we make in the app.
/// • A certificate the owner uploads (.pfx / .p12 file).
/// • A certificate from Windows's Certificate Store — a file-less USB token.
///
/// An owner reaches this at /admin/signing/settings.
/// </summary>
[Authorize(Policy = "Owner")]
public class SettingsModel : PageModel
{
    private readonly SigningCertificateStore _certificates;
    private readonly IDocumentSealer _sealer;
    private readonly BrandingCache _branding;
    private readonly AppDbContext _db;
    private readonly AuditLog _audit;
    private readonly TimeProvider _clock;
    private readonly ILogger<SettingsModel> _logger;
    private readonly IStringLocalizer<SharedResource> _t;

    public SettingsModel(
        SigningCertificateStore certificates,
        IDocumentSealer sealer,
        BrandingCache branding,
        AppDbContext db,
        AuditLog audit,
        TimeProvider clock,
        ILogger<SettingsModel> logger,
        IStringLocalizer<SharedResource> L)
    {
        _certificates = certificates;
        _sealer = sealer;
        _branding = branding;
        _db = db;
        _audit = audit;
        _clock = clock;
        _logger = logger;
        _t = L;
    }

    /// <summary>Which private key seals case files now, or null if there is none.</summary>
    public SigningCertificate? Active { get; private set; }

    /// <summary>Certificates in the Windows Certificate Store, for the Windows option. Empty on a non-Windows server.</summary>
    public IReadOnlyList<WindowsCertificateChoice> WindowsCertificates { get; private set; }
        = Array.Empty<WindowsCertificateChoice>();

    /// <summary>False on a non-Windows server - the Windows option is not shown there.</summary>
    public bool WindowsSupported => _certificates.WindowsStoresSupported;

    /// <summary>True when a PIN for the USB token is saved (encrypted, never shown).</summary>
    public bool HasPin { get; private set; }

    [BindProperty]
    [StringLength(100)]
    public string? Choice { get; set; }

    [BindProperty]
    [DataType(DataType.Password)]
    [StringLength(64)]
    [Display(Name = "PIN of the USB token")]
    public string? TokenPin { get; set; }

    [BindProperty]
    [StringLength(500)]
    [Display(Name = "Timestamp server")]
    public string? TimestampUrl { get; set; }

    [BindProperty]
    [DataType(DataType.Password)]
    [StringLength(200)]
    [Display(Name = "Password of the .pfx file")]
    public string? PfxPassword { get; set; }

    public async Task OnGetAsync()
    {
        await LoadAsync();
        var url = await _certificates.GetTimestampUrlAsync(default);
        TimestampUrl = url?.OriginalString ?? "";
    }

    public async Task<IActionResult> OnPostTimestampAsync()
    {
        // Each handler posts the whole form, so fields that belong to other forms are dropped from
        // validation; otherwise a too-long PIN or password would block saving the timestamp
        // server.
        ModelState.Remove(nameof(PfxPassword));
        ModelState.Remove(nameof(TokenPin));
        if (!SigningCertificateStore.IsValidTimestampUrl(TimestampUrl))
        {
            ModelState.AddModelError(nameof(TimestampUrl),
                _t["Enter a web address starting with http:// or https://, or leave it empty."]);
        }
        if (!ModelState.IsValid) { await LoadAsync(); return Page(); }

        // An empty or blank value is allowed here and is logged as "(off)" below.
        await _certificates.SetTimestampUrlAsync(TimestampUrl, Me(), default);
        _audit.Add("signing.settings_changed", detail: new
        {
            timestampServer = string.IsNullOrWhiteSpace(TimestampUrl) ? "(off)" : TimestampUrl!.Trim(),
        });
        // The store change and the audit entry are written by this one SaveChanges call.
        await _db.SaveChangesAsync(default);
        TempData["Message"] = _t["Saved."].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostGenerateAsync()
    {
        await _certificates.GenerateAsync("made by an owner", default);
        TempData["Message"] = _t["A new certificate was made. Documents signed from now on are sealed with it."].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostUploadAsync(IFormFile? pfx)
    {
        ModelState.Remove(nameof(TimestampUrl));
        ModelState.Remove(nameof(TokenPin));

        // An empty file and a file over 100 * 1024 = 102,400 bytes are both turned away before
        // anything is read into memory.
        if (pfx is null || pfx.Length == 0)
        {
            ModelState.AddModelError(string.Empty,
                _t["Choose a .pfx or .p12 file with the certificate and its private key."]);
        }
        else if (pfx.Length > 100 * 1024)
        {
            ModelState.AddModelError(string.Empty,
                _t["Choose a .pfx or .p12 file with the certificate and its private key."]);
        }

        if (!ModelState.IsValid)
        {
            // The password is never put back into the page, even when only the file was wrong.
            PfxPassword = null;
            await LoadAsync();
            return Page();
        }

        byte[] bytes;
        using (var buffer = new MemoryStream())
        {
            // The null case was rejected above, so pfx is set here.
            await pfx!.CopyToAsync(buffer, default);
            bytes = buffer.ToArray();
        }
        var (certificate, error) = await _certificates.ImportAsync(bytes, PfxPassword, default);
        // Cleared straight after the import, whether it worked or not, so a redisplayed page never
        // carries the password.
        PfxPassword = null;
        if (certificate is null)
        {
            // ImportAsync returns a localizer key rather than a finished text when it fails.
            ModelState.AddModelError(string.Empty, _t[error!]);
            await LoadAsync();
            return Page();
        }

        TempData["Message"] = _t["The certificate is in use. Documents signed from now on are sealed with it."].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// The customer picked a certificate from the Windows Certificate Store. The
    /// choice arrives as "Location|Thumbprint" because the option's value is a single
    /// string.
    /// </summary>
    public async Task<IActionResult> OnPostWindowsAsync()
    {
        // Expects exactly one '|'; "CurrentUser|AB12" gives ["CurrentUser", "AB12"]. A thumbprint
        // holding '|' or a missing part makes the length differ from 2 and is rejected.
        var parts = (Choice ?? "").Split('|');
        string? error;
        if (parts.Length != 2
            || !Enum.TryParse<System.Security.Cryptography.X509Certificates.StoreLocation>(parts[0], out var location)
            || !Enum.IsDefined(location))
        {
            error = "Choose a certificate from the list.";
        }
        else
        {
            var result = await _certificates.SelectWindowsCertificateAsync(parts[1], location, default);
            error = result.Item2;
        }

        if (error is not null)
        {
            return await FailAsync(error);
        }

        TempData["Message"] = _t["The certificate from Windows is in use. Documents signed from now on are sealed with it."].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostPinAsync()
    {
        var pin = TokenPin;
        // Taken out of the bound property first, so a failure cannot echo the PIN back into the
        // form.
        TokenPin = null;
        var error = await _certificates.SetTokenPinAsync(pin, default);
        if (error is not null)
        {
            return await FailAsync(error);
        }

        TempData["Message"] = _t["The PIN is saved, encrypted. Use Test signature to check it."].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// Removes the saved PIN of the USB token.
    /// </summary>
    public async Task<IActionResult> OnPostClearPinAsync()
    {
        // Drop anything typed into the field, too, so it is not redisplayed.
        TokenPin = null;
        await _certificates.ClearTokenPinAsync("cleared by an owner", default);
        TempData["Message"] = _t["The saved PIN is removed."].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// Shows the error from a failed upload or use and keeps the rest of the page.
    /// The password and the PIN are never put back into the page.
    /// </summary>
    private async Task<IActionResult> FailAsync(string errorKey)
    {
        // Both secrets are cleared here for every failure path that goes through this method.
        TokenPin = null;
        PfxPassword = null;
        ModelState.AddModelError(string.Empty, _t[errorKey]);
        await LoadAsync();
        return Page();
    }

    /// <summary>
    /// The active certificate's public half in .cer form, so the customer can give
    /// it to anyone who needs to check the documents.
    /// </summary>
    public async Task<IActionResult> OnGetCertificateAsync()
    {
        var pub = await _certificates.ExportPublicAsync(default);
        if (pub is null)
        {
            return NotFound();
        }

        // The file name uses the first 8 characters of the second value, in lower case, e.g.
        // "document-signing-ab12cd34.cer".
        return File(pub.Value.Item1, "application/pkix-cert",
            "document-signing-" + pub.Value.Item2[..8].ToLowerInvariant() + ".cer");
    }

    /// <summary>
    /// Assumes an authenticated user whose NameIdentifier claim is a Guid; the Owner policy on the
    /// class keeps anonymous callers out.
    /// </summary>
    private Guid Me() => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    private async Task LoadAsync()
    {
        var cert = await _certificates.GetActiveAsync(default);
        Active = cert;
        // Computed from the active certificate, so it is false when there is none.
        HasPin = SigningCertificateStore.HasTokenPin(Active);
        WindowsCertificates = _certificates.ListWindowsCertificates();
        // ??= keeps a value the owner just typed when a failed post redisplays the page; only a
        // null is filled from the store.
        TimestampUrl ??= (await _certificates.GetTimestampUrlAsync(default))?.OriginalString ?? "";
    }
}
