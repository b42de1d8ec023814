using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Uploads;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace CustomerPortal.Pages.Portal;

/// <summary>
/// The customer's own uploads, newest first.
/// </summary>
public class MyDocumentsModel : PageModel
{
    private readonly AppDbContext db;
    private readonly CurrentCustomer current;
    private readonly PersonPhotos photos;
    private readonly UploadService uploads;
    private readonly MicrosoftSettingsStore microsoft;
    private readonly TimeProvider clock;

    public MyDocumentsModel(
        AppDbContext db, CurrentCustomer current, PersonPhotos photos, UploadService uploads,
        MicrosoftSettingsStore microsoft, TimeProvider clock)
    {
        this.db = db;
        this.current = current;
        this.photos = photos;
        this.uploads = uploads;
        this.microsoft = microsoft;
        this.clock = clock;
    }

    public Person? Person { get; private set; }

    /// <summary>The customer's 100 most recent uploads, newest first.</summary>
    public List<OwnDocument> Documents { get; private set; } = new();

    /// <summary>Names of the customer's companies.</summary>
    public IReadOnlyList<string> Companies { get; private set; } = Array.Empty<string>();

    /// <summary>Largest file the upload form accepts.</summary>
    public long MaxFileBytes { get; private set; }

    /// <summary>File types the upload form accepts.</summary>
    public IReadOnlyList<string> AllowedExtensions { get; private set; } = Array.Empty<string>();

    /// <summary>Whether uploads can be delivered (Microsoft settings complete, a drive configured and an authorized Graph credential).</summary>
    public bool UploadsAvailable { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        var cancellationToken = HttpContext.RequestAborted;

        var customer = await current.OwnFileCompanyAsync(cancellationToken);
        // A missing own-file company and a NameIdentifier claim that is absent or not a GUID are
        // both answered with Forbid rather than an error.
        if (customer is null
            || !Guid.TryParse(User.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var userId))
        {
            return Forbid();
        }

        // No documents are queried until a person exists for this user. A null result forbids the
        // page.
        Person = await photos.EnsurePersonAsync(userId, cancellationToken);
        if (Person is null)
        {
            return Forbid();
        }

        var companies = await current.CompaniesAsync(cancellationToken);
        Companies = companies.Select(c => c.Name).ToList();

        var personId = Person.Id;
        // Only uploads whose PrivatePersonId matches this person are listed, so the page never
        // shows another customer's files. Sorting before Take keeps the 100 newest rather than an
        // arbitrary 100.
        Documents = await db.Uploads.AsNoTracking()
            .Where(u => u.PrivatePersonId == personId)
            .OrderByDescending(u => u.CompletedAt)
            .Take(100)
            .Select(u => new OwnDocument(
                u.FileName,
                u.CompletedAt,
                u.SizeBytes,
                db.Customers
                    .Where(c => c.Id == u.CustomerId)
                    .Select(c => c.DisplayName)
                    .FirstOrDefault() ?? ""))
            .ToListAsync(cancellationToken);

        // The size limit and file types follow this customer's policy, not a global default.
        var policy = await uploads.GetPolicyAsync(customer.Id, cancellationToken);
        MaxFileBytes = policy.MaxFileBytes;
        AllowedExtensions = UploadService.AllowedExtensions(policy);

        // Uploads are offered only when the Microsoft settings are complete, a drive is configured
        // and at least one authorized Graph credential is still valid.
        var now = clock.GetUtcNow();
        // The && chain short-circuits, so the drive setting and the credential query run only when
        // the earlier checks pass. A credential counts only while NotAfter is later than the
        // current time, so an expired authorization turns uploads off.
        UploadsAvailable = (await microsoft.GetAsync()).IsComplete
            && !string.IsNullOrEmpty(await microsoft.GetValueAsync("Microsoft:DriveId"))
            && await db.GraphCredentials.AnyAsync(
                c => c.Status == GraphCredentialStatus.Active && c.NotAfter > now,
                cancellationToken);

        return Page();
    }
}
