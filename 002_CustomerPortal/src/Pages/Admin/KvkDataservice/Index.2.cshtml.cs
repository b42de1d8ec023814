using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using CustomerPortal.Services.Kvk.Dataservice;

namespace CustomerPortal.Pages.Admin.KvkDataservice;

/// <summary>
/// The connection to KVK's Trade Register dataservice. PREPROD is KVK's test set; PRD is production and paid.
/// Both use the same kind of certificate and both are kept: switching is only a choice which one we call.
/// Public keys leave here, as .txt files to hand to KVK; the key pair itself never does.
/// </summary>
/// <see cref="KvkDataserviceSettings"/>
public partial class IndexModel(IKvkDataserviceConnection connection,
    IKeyManager keys,
    CustomerPortal.Services.Permissions.PermissionService permissions) : PageModel(permissions)
{
    public KvkDataserviceSettings s = null!;

    private static System.Globalization.CultureInfo culture => System.Globalization.CultureInfo.CurrentCulture;

    /// <summary>
    /// Whole amounts from 100 up drop the cents, everything else keeps two decimals: 1250 gives "€
    /// 1,250" and 50 gives "€ 50.00" in en-US. Separators follow the current culture.
    /// </summary>
    public string Euro(decimal amount) =>
        "€ " + amount.ToString(amount == Math.Round(amount) && amount >= 100m ? "#,##0" : "#,##0.00", culture);

    /// <summary>
    /// The month must be in year-month form; "-01" makes it a full date to parse. Any other form
    /// throws FormatException.
    /// </summary>
    public string Upcoming(string month) =>
        DateOnly.ParseExact(month + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None).ToString("MMMM yyyy", culture);

    /// <summary>
    /// A missing time shows as "-". Times are shown in the server's local zone.
    /// </summary>
    public string Date(DateTimeOffset? t) =>
        t?.ToLocalTime().ToString("d MMMM yyyy", culture) ?? "-";

    public string Due(DateTimeOffset notAfter) =>
        CustomerPortal.Services.Expiry.KvkCertificateDue.Level(notAfter, Now);

    /// <inheritdoc />
    public override Task OnGetAsync()
    {
        // Each handler reloads the settings, because the page reads s on every request.
        s = connection.Settings;
        return Task.CompletedTask;
    }

    /// <summary>Stores the environment, the price, and the marks on what was done outside the portal. The keys are not touched.</summary>
    public async Task<IActionResult> OnPostAsync(
        [FromForm] KvkDataserviceEnvironment environment,
        [FromForm] decimal price,
        [FromForm] bool packageRequested,
        [FromForm] bool testKeySent,
        [FromForm] bool productionKeySent)
    {
        s = connection.Settings;
        s.Environment = environment;
        s.PricePerRequest = price;
        s.PackageRequested = packageRequested;
        s.TestKeySent = testKeySent;
        s.ProductionKeySent = productionKeySent;
        await connection.SaveAsync();

        ShowStatus(StatusMessageType.Success, L["Saved"]);
        return Page();
    }

    /// <summary>Uploads a certificate with its key from KVK (.pfx or .p12): the files are checked, imported, and test whether KVK knows the public key.</summary>
    public async Task<IActionResult> OnPostUploadAsync(
        [FromForm] KvkDataserviceEnvironment environment,
        [FromForm] string? password)
    {
        s = connection.Settings;

        // the pair of THIS environment only; the other one is never touched
        var files = HttpContext.Request.Form.Files;
        var pfx = files.GetFile("pfx");
        // A missing file or another extension returns the page without any message. After this
        // check, pfx is known to be non-null.
        if (Path.GetExtension(pfx?.FileName ?? "").ToLowerInvariant() is not (".pfx" or ".p12")) return Page();
        using var stream = pfx!.OpenReadStream();
        using var copy = new MemoryStream();
        await stream.CopyToAsync(copy);

        // the secret, but then does the site hold it: only when it is the environment we actively send to
        var secret = new X509.Vault.BackupSecret(password);
        // Only the active environment's pair is imported with the password. For the other, the
        // archive is opened, and its key is imported only if it has one.
        if (s.Environment == environment)
        {
            keys.Import(copy.ToArray(), secret, out var certificate);
            s.SetCertificate(environment, certificate);
        }
        else
        {
            var backup = new X509.Vault.Backup(copy.ToArray(), secret);
            if (backup.Archive.HasKey) keys.Import(backup, out var certificate);
            // The certificate is stored even when the archive holds no key.
            s.SetCertificate(environment, backup.Archive.Certificate);
        }
        await connection.SaveAsync();

        var sUploadKeyResult = s.Environment == environment
            ? await connection.SendPublicKeyAsync()
            : null; // the other environment's key goes along with its switch

        if (sUploadKeyResult is null or { Success: true })
        {
            ShowStatus(StatusMessageType.Success,
                L["The certificate with number {0} is in place. Test whether KVK's Trade Register accepts it.", s.AssignedId]);
            return Page();
        }

        // Rejection still leaves the certificate saved, because SaveAsync already ran above.
        ModelState.AddModelError(nameof(ModelState),
            L["KVK's Trade Register says no to the public key: {0}", sUploadKeyResult.Message is { } message ? L[message] : L["something went wrong."]]);

        ShowStatus(StatusMessageType.Error,
            "KVK's Trade Register says no to the public key, but it's stored anyways. You may retry sending it to KVK when the error is resolved.");

        return Page();
    }

    /// <summary>Removes that one environment's certificate.</summary>
    public async Task<IActionResult> OnPostRemoveAsync([FromForm] KvkDataserviceEnvironment environment)
    {
        s = connection.Settings;

        // Null clears only this environment's certificate; the other one stays.
        s.SetCertificate(environment, null);
        await connection.SaveAsync();
        ShowStatus(StatusMessageType.Success, L["Removed"]);
        return Page();
    }

    /// <summary>Asks KVK's Trade Register for an extract, to test the connection with: without a number, our own ID is asked for.</summary>
    public async Task<IActionResult> OnPostTestAsync([FromForm] string? number)
    {
        s = connection.Settings;

        // A blank or whitespace-only number falls back to our own assigned ID.
        var id = string.IsNullOrWhiteSpace(number) ? s.AssignedId : number.Trim();
        var result = await connection.ExtractAsync(id);
        if (result is { Success: true, Body: not null })
        {
            var body = result.Body;
            ViewData["Message"] = string.Concat([
                $"{L["Extract"]}: {body.Name ?? id},",
                body.LegalForm is { Length: > 0 } f ? $" {f}," : string.Empty, $" {L["status"]} {body.Status ?? L["unknown"]}",
                $" ({result.Billed} {L["billed by KVK"]}).",
            ]);
            ShowStatus(StatusMessageType.Success, ViewData["Message"] as string);
            return Page();
        }

        // Only a BadRequest whose reason is an unknown public key gets the Servicedesk hint. All
        // other failures show the raw error.
        if (result.Error is
            { Status: System.Net.HttpStatusCode.BadRequest } apiError
            && KvkTradeRegisterError.Reason(apiError) == KvkTradeRegisterError.UnknownPublicKey)
        {
            ViewData["Message"] = L[
                "KVK's Trade Register does not (yet) know our public key. Send the file from '{0}' to the Servicedesk and ask them when it is in place over there.",
                s.PublicKeyPath];
        }
        else
        {
            ViewData["Message"] = L["The extract could not be fetched: {0}", result.Error?.Message ?? L["no response"]];
        }

        ShowStatus(StatusMessageType.Error, ViewData["Message"] as string);
        return Page();
    }
}
