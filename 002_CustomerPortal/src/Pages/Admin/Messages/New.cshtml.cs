/*
 * Lets staff write a secure message for one customer to that customer's contacts, an active
 * external relation or a one-off recipient. GET and POST both call LoadAsync first to fetch the
 * customer and the lists the form shows, so a failed send can show the form again. GET preselects
 * recipients from query values. POST turns the bound InputModel and uploaded files into a draft,
 * passes it to SecureMessageService.SendAsync, and on success redirects to the Message page with a
 * TempData notice. A separate handler stores images from the editor and answers with JSON.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Mailings;
using CustomerPortal.Services.SecureMessages;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Messages;

/// <summary>Send a secure message. Only users in the client's organisation and explicit addresses are offered.</summary>
[CompanyScope(nameof(CustomerId))]
// Several attachments in one request, beyond Kestrel's request-body default.
[RequestSizeLimit(52L * 1024 * 1024)]
[RequestFormLimits(MultipartBodyLengthLimit = 52L * 1024 * 1024)]
public class NewModel : PageModel
{
    /// <summary>
    /// Only these day counts are accepted from the form. 0 is offered but becomes no expiry in
    /// OnPostAsync.
    /// </summary>
    public static readonly int[] ExpiryChoices = { 0, 30, 90 };

    private readonly AppDbContext _db;
    private readonly SecureMessageService _messages;
    private readonly Services.SecureMessages.ExternalContacts _externals;
    private readonly OneOffAccess _oneOff;
    private readonly SecureMessageSettings _settings;
    private readonly PortalLinks _links;
    private readonly IStringLocalizer<SharedResource> _L;

    public NewModel(AppDbContext db, SecureMessageService messages, Services.SecureMessages.ExternalContacts externals, OneOffAccess oneOff,
        SecureMessageSettings settings, PortalLinks links, IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _messages = messages;
        _externals = externals;
        _oneOff = oneOff;
        _settings = settings;
        _links = links;
        _L = L;
    }

    /// <summary>
    /// Guid.Empty when the route carries no company, which both handlers treat as no company chosen
    /// yet.
    /// </summary>
    [FromRoute] public Guid CustomerId { get; set; }

    /// <summary>Opened from the start page: lets the user change the company afterwards.</summary>
    [BindProperty(SupportsGet = true, Name = "start")] public bool FromStart { get; set; }

    public Customer Customer { get; private set; } = null!;

    public List<ContactChoice> Contacts { get; private set; } = new();
    public List<ExternalContact> Relations { get; private set; } = new();
    public bool SmsAvailable { get; private set; }

    /// <summary>Default expiry shown preselected; the owner chooses in the settings.</summary>
    public int OneOffDays { get; private set; } = 14;

    [BindProperty] public InputModel Input { get; set; } = new();

    public override void OnPageHandlerExecuting(Microsoft.AspNetCore.Mvc.Filters.PageHandlerExecutingContext context)
    {
        // The rich-text editor's popups set explicit positions.
        MailingEditorPage.AllowInlineStyles(Response);
    }

    /// <summary>
    /// Throws if the name identifier claim is missing or is not a GUID.
    /// </summary>
    private Guid UserId => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    /// <summary>
    /// Returns false only when no customer has the route id. Otherwise it fills every list and
    /// value the page renders.
    /// </summary>
    private async Task<bool> LoadAsync(CancellationToken ct)
    {
        var c = await _db.Customers.AsNoTracking().SingleOrDefaultAsync(x => x.Id == CustomerId, ct);
        if (c == null) return false;
        Customer = c;
        Contacts = await _messages.ContactChoicesAsync(c.Id, ct);
        Relations = await _externals.ListAsync(activeOnly: true, ct);
        SmsAvailable = await _oneOff.SmsAvailableAsync(ct);
        OneOffDays = (await _settings.GetAsync(ct)).OneOffDays;
        return true;
    }

    public async Task<IActionResult> OnGetAsync(SecureAudience? audience, Guid? relation, CancellationToken ct)
    {
        // No company chosen yet: the user picks one first, just like the folder pages.
        if (CustomerId == Guid.Empty)
            return RedirectToPage("Start", new { kind = audience?.ToString(), relation });

        if (!await LoadAsync(ct)) return NotFound();

        // Enum.IsDefined drops numbers that name no member, such as audience=99, so the default
        // audience stays.
        if (audience is { } a && Enum.IsDefined(a)) Input.Audience = a;
        // A relation id counts only if it is among the active relations just loaded. It then
        // forces the External audience over any audience value.
        if (relation is { } id && Relations.Any(r => r.Id == id))
        {
            Input.ExternalId = id;
            Input.Audience = SecureAudience.External;
        }
        // Exactly one contact is ticked in advance. With zero or several contacts, none is.
        if (Contacts.Count == 1) Input.ContactIds = new() { Contacts[0].UserId };
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(List<IFormFile>? files, CancellationToken ct)
    {
        // Unlike GET, a post without a company is rejected instead of redirected.
        if (CustomerId == Guid.Empty) return BadRequest();
        if (!await LoadAsync(ct)) return NotFound();

        // Expires is kept only when it is 30 or 90. Both 0 and an unlisted value such as 45 give
        // null. Missing files become an empty list.
        var draft = new SecureMessageDraft(CustomerId, Input.Audience, Input.Subject, Input.Body)
        {
            ContactUserIds = Input.ContactIds,
            ExternalContactId = Input.ExternalId,
            OneOffName = Input.Name,
            OneOffEmail = Input.Email,
            OneOffMobile = Input.Mobile,
            OneOffOrganisation = Input.Organisation,
            ClientConsent = Input.Consent,
            ExpiresInDays = ExpiryChoices.Contains(Input.Expires) && Input.Expires > 0 ? Input.Expires : null,
            Files = files ?? []
        };
        // The author is recorded as staff with the signed-in user's id and name, or an empty name
        // when there is none. Links are built from the current request.
        var result = await _messages.SendAsync(draft, new SecureAuthor(SecureAuthorKind.Staff, UserId, User.Identity?.Name ?? ""),
            _links.Build(Request, ""), ct);

        if (!result.Ok)
        {
            // Shown as a form-level error. The page renders again with the lists reloaded and the
            // input still bound.
            ModelState.AddModelError(string.Empty, result.Error!);
            return Page();
        }
        // External and one-off recipients get the link-and-text-code notice. All other audiences
        // get the sign-in notice. TempData keeps it across the redirect.
        TempData["SecureMessageSent"] = Input.Audience is SecureAudience.External or SecureAudience.OneOff
            ? _L["Sent. The recipient gets an email with a link and then a code by text message."].Value
            : _L["Sent. The recipient gets an email without content and reads the message after signing in."].Value;
        return RedirectToPage("Message", new { id = result.MessageId });
    }

    /// <summary>
    /// Image uploaded from the message editor; returns the URL the editor inserts into the body.
    /// </summary>
    public async Task<IActionResult> OnPostUploadImageAsync(IFormFile? file, CancellationToken ct)
    {
        return await UploadImageAsync(_messages, file, UserId, User.Identity?.Name, _L, ct);
    }

    /// <summary>
    /// Static, taking its dependencies as arguments rather than page fields. A missing file, an
    /// empty file or one over 2,097,152 bytes all get the same "Choose a file." error. Every
    /// outcome is a JSON result, holding either error or url and fileName.
    /// </summary>
    internal static async Task<IActionResult> UploadImageAsync(SecureMessageService messages, IFormFile? file, Guid userId,
        string? userName, IStringLocalizer L, CancellationToken ct)
    {
        if (file == null || file.Length is 0 or > 2 * 1024 * 1024)
            return new JsonResult(new { error = L["Choose a file."].Value });

        // The whole upload is buffered in memory and handed over as a byte array.
        using var memory = new MemoryStream();
        await file.CopyToAsync(memory, ct);

        var (image, error) = await messages.AddImageAsync(file.FileName, memory.ToArray(), userId, userName, ct);
        // A null image means the service refused the upload. Its error is passed to the editor
        // unchanged.
        return image == null
            ? new JsonResult(new { error })
            : new JsonResult(new { url = "/Admin/Messages/Image/" + image.Id.ToString("D"), fileName = image.FileName });
    }

    /// <summary>
    /// Name, Organisation, Email, Mobile and Consent become the draft's one-off fields. ExternalId
    /// becomes its external contact.
    /// </summary>
    public class InputModel
    {
        public SecureAudience Audience { get; set; }
        public Guid? ExternalId { get; set; }
        public List<Guid> ContactIds { get; set; } = new();

        public string? Name { get; set; }
        public string? Organisation { get; set; }
        public string? Email { get; set; }
        public string? Mobile { get; set; }
        public bool Consent { get; set; }

        public string Subject { get; set; }
        public string Body { get; set; }

        /// <summary>Days allowed to read the message; 0 means until further notice.</summary>
        public int Expires { get; set; }
    }
}
