/*
 * Creates a signing request for one customer from an uploaded PDF. LoadAsync runs on both GET and
 * POST, so a redisplayed form still has its Customer and Candidates. POST validates the file,
 * reads it fully into memory and hands it to SigningService.CreateAsync with the form fields. It
 * then redirects to the Details page, or shows the service's error on the same page.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Signing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Pages.Admin.Signing;

/// <summary>
/// The request ceiling sits 1 MB above the 25 MB file check in OnPostAsync, leaving room for the
/// other form fields and multipart overhead.
/// </summary>
[RequestSizeLimit(26 * 1024 * 1024)]
[RequestFormLimits(MultipartBodyLengthLimit = 26 * 1024 * 1024)]
[CompanyScope(nameof(CustomerId))]
public class NewModel(
    AppDbContext db, SigningService signing, IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>Company project (Customer row) the document is about.</summary>
    [BindProperty(SupportsGet = true)]
    public Guid CustomerId { get; set; }

    /// <summary>
    /// Set by LoadAsync; both handlers return NotFound before rendering if it is not found.
    /// </summary>
    public Customer Customer { get; private set; } = null!;

    /// <summary>Who can be asked to sign — filled for the view.</summary>
    public List<SignerCandidate> Candidates { get; private set; } = [];

    [BindProperty]
    public RequestInput Input { get; set; } = new();

    public async Task<IActionResult> OnGetAsync()
    {
        if (!await LoadAsync()) return NotFound();
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        if (!await LoadAsync()) return NotFound();

        // 25 * 1024 * 1024 is 26,214,400 bytes; a missing or zero-length file gets a different
        // message.
        if (Input.File is not { Length: > 0 })
            ModelState.AddModelError("Input.File", L["Choose the PDF to be signed."]);
        else if (Input.File.Length > 25 * 1024 * 1024)
            ModelState.AddModelError("Input.File", L["The PDF is larger than 25 MB."]);

        // This also catches the DataAnnotations failures on RequestInput, such as an empty Title.
        if (!ModelState.IsValid) return Page();

        byte[] source;
        // The length was checked to be at most 25 MB, so the cast to int cannot overflow the
        // initial capacity.
        using (var buffer = new MemoryStream((int)Input.File!.Length))
        {
            await Input.File.CopyToAsync(buffer, ct);
            source = buffer.ToArray();
        }

        var result = await signing.CreateAsync(
            CustomerId, Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!),
            Input.Title, Input.Message, Input.File.FileName, source,
            Input.SignerIds, Input.SenderSigns, ct);

        if (!result.Ok)
        {
            // The service's error text is used as a localization key and shown as a form-level
            // error.
            ModelState.AddModelError(string.Empty, L[result.Error!]);
            return Page();
        }

        // TempData keeps the message across the redirect; .Value stores the plain localized
        // string.
        TempData["Message"] = L["The document was sent for signing. Each signer gets an email with a link to the portal."].Value;
        return RedirectToPage("Details", new { id = result.RequestId });
    }

    private async Task<bool> LoadAsync()
    {
        var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == CustomerId);
        if (customer is null) return false;
        Customer = customer;

        Candidates = await signing.CandidatesAsync(CustomerId);
        return true;
    }

    public class RequestInput
    {
        [Required]
        [StringLength(200)]
        [Display(Name = "Title")]
        public string Title { get; set; } = "";

        [StringLength(2000)]
        [Display(Name = "Message to the signers (optional)")]
        public string? Message { get; set; }

        [Display(Name = "PDF file")]
        public IFormFile? File { get; set; }

        [Display(Name = "I sign this document too")]
        public bool SenderSigns { get; set; }

        /// <summary>
        /// Bound from the posted form and passed unchanged to CreateAsync; this page adds no check
        /// of its own on the list.
        /// </summary>
        public List<Guid> SignerIds { get; set; } = [];
    }
}
