/*
 * Serves a signed-in person's own identity section, with the identity-document request, recent
 * uploads and proposed changes to their own details. Each handler calls LoadAsync before its own
 * work; LoadAsync fills the page properties the handler and the view read afterwards, and a null
 * result becomes Forbid. The GET may create the document request. The POST handlers can create it
 * explicitly, accept one photo and answer with JSON, or submit field changes as proposals. Pending
 * proposals take precedence over current values on display while they stay pending.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.SelfService;
using CustomerPortal.Services.Uploads;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Portal;

/// <summary>
/// Het eigen identiteitsblok in Mijn gegevens: je identiteitsdocument aanleveren en wijzigingen in je
/// eigen gegevens voorstellen.
/// </summary>
public class MyIdModel(StakeholderIds stakeholders, PersonProposals proposals, UploadService uploads,
    MicrosoftSettingsStore microsoft, AppDbContext db, PortalLinks links, TimeProvider clock, IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>De velden waarvoor je zelf een wijziging kunt voorstellen.</summary>
    public static readonly string[] DetailFields = ["Initials", "FirstName", "NamePrefix", "LastName", "DateOfBirth",
        "Phone", "Postcode", "HouseNumber", "Street", "City", "Country"];

    /// <summary>
    /// Set by LoadAsync from the resolved own login, so it is only meaningful after a successful
    /// load.
    /// </summary>
    public Person Person { get; private set; } = null!;
    /// <summary>
    /// Progress of this person as a stakeholder; handlers compare it by ordering, for example
    /// IdReceived and Approved.
    /// </summary>
    public StakeholderState State { get; private set; }

    /// <summary>Het lopende verzoek om een identiteitsdocument, als er een is.</summary>
    public DocumentRequest? IdRequest { get; private set; }
    /// <summary>Wat er al is aangeleverd, de laatste tien bestanden.</summary>
    public List<OwnIdFile> Files { get; private set; } = [];
    /// <summary>
    /// Names shown as the companies this person belongs to; LoadAsync may fall back to the login's
    /// customer.
    /// </summary>
    public List<string> Companies { get; private set; } = [];
    /// <summary>
    /// Present only when an identity request exists, and it carries the upload limits, the allowed
    /// extensions and the blur-check availability.
    /// </summary>
    public StakeholderIdUploadModel? Upload { get; private set; }
    /// <summary>Wijzigingen die nog op acceptatie wachten, per veld.</summary>
    public Dictionary<string, string> Pending { get; private set; } = [];

    /// <summary>
    /// Posted form values keyed by field name; only DetailFields keys survive into a proposal.
    /// </summary>
    [BindProperty] public Dictionary<string, string> Values { get; set; } = [];

    /// <summary>Welke gegevens nu getoond worden: eerst het nog niet aangebrachte voorstel, anders de huidige waarde.</summary>
    public string Shown(string field) => Pending.TryGetValue(field, out var proposed) ? proposed : PersonProposals.Current(Person, field);

    /// <summary>Whether iDIN is offered for this person, and the last iDIN check.</summary>
    public IdinChoiceModel? Idin { get; private set; }

    public async Task<IActionResult> OnGetAsync([FromServices] IdinIdentification idin)
    {
        // The GET is the only caller that passes true, so simply opening the page can create the
        // identity request.
        var own = await LoadAsync(true);
        if (own is null)
        {
            return Forbid();
        }
        // Once an ID has been received, or anything later in the ordering, opening the page
        // triggers a notification for this person.
        if (State >= StakeholderState.IdReceived)
        {
            await stakeholders.NotifyForPersonAsync(own.Person.Id, HttpContext.RequestAborted);
        }
        // The page path is passed as the place to return to after an iDIN check.
        Idin = await idin.ChoiceAsync(own.Person.Id, "/Portal/MyId", HttpContext.RequestAborted);
        return Page();
    }

    /// <summary>
    /// Vraagt het identiteitsdocument voor jezelf aan, als er nog geen verzoek is.
    /// </summary>
    public async Task<IActionResult> OnPostNewAsync()
    {
        var own = await LoadAsync(false);
        if (own is null)
        {
            return Forbid();
        }
        // A request is only created when LoadAsync found no open or received one, so repeated
        // posts do not stack requests.
        if (IdRequest is null)
        {
            await stakeholders.EnsureRequestAsync(own.Customer, own.Person.Id, links.Build(HttpContext.Request),
                own.UserId, own.Email, HttpContext.RequestAborted);
            await db.SaveChangesAsync(HttpContext.RequestAborted);
        }
        return RedirectToPage();
    }

    /// <summary>Een bestand aanleveren: de automatische controle beoordeelt het en het antwoord gaat als
    /// JSON terug. Het antwoord wordt niet in een cache bewaard.</summary>
    public async Task<IActionResult> OnPostPhotoAsync(IFormFile? file, string? kind, string? side, bool anyway, [FromServices] IdPhotoIntake intake)
    {
        var ct = HttpContext.RequestAborted;
        // Set before any other work, so every response from this handler, including errors,
        // carries the no-store header.
        Response.Headers.CacheControl = "no-store";
        var own = await LoadAsync(false);
        if (own is null)
        {
            return Forbid();
        }
        // Upload is only built when IdRequest exists, so any of these three conditions means there
        // is nowhere to attach a file.
        if (IdRequest is null || Upload is null || !Upload.UploadsAvailable)
        {
            return new JsonResult(new { ok = false, code = "unavailable", message = L["Uploading is not available at the moment. Please try again later, or contact your advisor."].Value });
        }
        if (file is null || file.Length == 0)
        {
            return new JsonResult(new { ok = false, code = "empty", message = L["Choose a photo first."].Value });
        }
        // This fixed limit is checked before buffering, so the whole file never needs to be read
        // just to reject it, and the int cast below stays in range.
        if (file.Length > 26214400L)
        {
            return new JsonResult(new { ok = false, code = "too_large",
                message = L["This file is larger than the limit of {0}.", UploadService.FormatSize(26214400L)].Value });
        }
        byte[] bytes;
        // The stream is pre-sized to the file length so copying does not grow the buffer.
        using (var memory = new MemoryStream((int)file.Length))
        {
            await file.CopyToAsync(memory, ct);
            bytes = memory.ToArray();
        }

        // Missing kind or side become empty strings. The anyway flag is passed through unchanged,
        // and the service decides what it overrides.
        var result = await intake.SaveAsync(own.Customer, own.UserId, Person.DisplayName,
            IdRequest.Id, kind ?? "", side ?? "", file.FileName, bytes, anyway, ct);
        // Known result codes map to localized texts. Any other code uses the service's own
        // message, or a generic failure text when that is null.
        string message = result.Code switch
        {
            "saved" => result.BsnHidden
                ? L["Received. Your citizen service number (BSN) has been blacked out."]
                : L["Received. Thank you!"],
            "blurry" => L["Not sharp, please try again."],
            "type" => L["Send a photo (JPG or PNG) or a PDF."],
            "too_large" => L["This file is larger than the limit of {0}.", UploadService.FormatSize(26214400L)],
            "content" => L["The file's content does not match its type, so it was not accepted."],
            "empty" => L["The file is empty."],
            _ => result.Message ?? L["The upload failed."]
        };
        return new JsonResult(new { ok = result.Ok, code = result.Code, message = message, bsnHidden = result.BsnHidden });
    }

    /// <summary>Wijzigingen als voorstel indienen; de adviseur controleert ze voordat ze worden aangebracht.</summary>
    public async Task<IActionResult> OnPostProposeAsync()
    {
        var own = await LoadAsync(false);
        if (own is null)
        {
            return Forbid();
        }
        // HouseNumberAddition is not in DetailFields, so it has to be folded into HouseNumber here
        // or the filter below would drop it.
        PersonFormLayout.MergeAddition(Values, "HouseNumber", "HouseNumberAddition");
        // Keys outside DetailFields are discarded, so a posted form cannot propose changes to
        // other fields.
        var submitted = Values.Where(v => DetailFields.Contains(v.Key)).ToDictionary(v => v.Key, v => v.Value);
        var actor = new ProposalActor(own.UserId, Person.DisplayName, Person.Id);
        var (errors, changed) = await proposals.ProposeAsync(own.Customer, actor, own.Person.Id, submitted, HttpContext.RequestAborted);
        if (errors.Count > 0)
        {
            TempData["Error"] = string.Join(" ", errors);
        }
        else
        {
            // Zero changed fields means every submitted value matched what is already there, so
            // nothing new awaits the advisor.
            TempData["Message"] = changed == 0
                ? L["No changes."].Value
                : L["Thank you! Your advisor checks the details and then adds them."].Value;
        }
        return RedirectToPage();
    }

    /// <summary>Laadt je eigen login, het verzoek, de aangeleverde bestanden en de openstaande voorstellen.</summary>
    private async Task<OwnLogin?> LoadAsync(bool create)
    {
        var ct = HttpContext.RequestAborted;
        // A null here makes every handler return Forbid.
        var own = await stakeholders.OwnAsync(User, ct);
        if (own is null)
        {
            return null;
        }
        Person = own.Person;
        // States are fetched in bulk by id, and this person's entry is then read from the result.
        State = (await stakeholders.StatesAsync([Person.Id], ct))[Person.Id];
        Companies = await stakeholders.CompaniesOfAsync(Person.Id, ct);
        // Zonder gekoppelde bedrijven geldt de klant waar je inlogt, behalve bij een login alleen als belanghebbende.
        if (Companies.Count == 0 && !own.StakeholderOnly)
        {
            Companies = [own.Customer.DisplayName];
        }

        // The newest open or received identity request for this person under this customer;
        // requests in other statuses are ignored, so after completion a new one may be created.
        var idRequest = await db.DocumentRequests.AsNoTracking()
            .Where(r => r.CustomerId == own.Customer.Id && r.PersonId == own.Person.Id
                     && r.ItemKey == "identity.stakeholder" && (r.Status == DocumentRequestStatus.Open || r.Status == DocumentRequestStatus.Received))
            .OrderByDescending(r => r.CreatedAt)
            .FirstOrDefaultAsync(ct);
        IdRequest = idRequest;

        // Alleen op verzoek aanmaken, en alleen zolang de voortgang dat nog toelaat.
        if (IdRequest is null && create && State < StakeholderState.Approved)
        {
            IdRequest = await stakeholders.EnsureRequestAsync(own.Customer, own.Person.Id,
                links.Build(HttpContext.Request), own.UserId, own.Email, ct);
            await db.SaveChangesAsync(ct);
        }

        if (IdRequest is not null)
        {
            var now = clock.GetUtcNow();
            var policy = await uploads.GetPolicyAsync(own.Customer.Id, ct);
            var detection = await microsoft.GetAsync(CancellationToken.None);
            // The blur check counts as available only if the settings are complete, a drive id is
            // configured and at least one active credential has not expired at the current time.
            var blurCheckAvailable = detection.IsComplete
                && !string.IsNullOrEmpty(await microsoft.GetValueAsync("Microsoft:DriveId", CancellationToken.None))
                && (await db.GraphCredentials.AnyAsync(c => c.Status == GraphCredentialStatus.Active && c.NotAfter > now, ct));
            Upload = new StakeholderIdUploadModel(IdRequest.Id, own.Person.Id, own.Person.DisplayName,
                policy.MaxFileBytes, UploadService.AllowedExtensions(policy), blurCheckAvailable);
        }

        // Covers uploads from every identity request of this person under this customer, whatever
        // their status, and keeps the ten most recently completed.
        var uploadIds = await db.DocumentRequestUploads.AsNoTracking()
            .Where(l => l.UploadId != null && l.Request.PersonId == own.Person.Id && l.Request.ItemKey == "identity.stakeholder" && l.Request.CustomerId == own.Customer.Id)
            .OrderByDescending(l => l.CompletedAt).Take(10)
            .Select(l => new { l.FileName, l.CompletedAt, l.UploadId }).ToListAsync(ct);
        var uploadIdSet = uploadIds.Select(f => f.UploadId).ToList();
        // Dismissed documents are excluded, so their uploads appear without a kind.
        var kinds = await db.WwftIdDocuments.AsNoTracking()
            .Where(d => uploadIdSet.Contains(d.UploadId) && d.Status != WwftIdDocumentStatus.Dismissed)
            .Select(d => new { d.UploadId, d.DocumentKind })
            .ToListAsync(ct);
        // An upload with no matching document gets a null kind, which KindName shows as "Being
        // read...".
        Files = uploadIds.Select(f => new OwnIdFile(f.FileName, f.CompletedAt,
            kinds.FirstOrDefault(k => k.UploadId == f.UploadId)?.DocumentKind)).ToList();

        var rows = await db.PersonProposals.AsNoTracking()
            .Where(p => p.CustomerId == own.Customer.Id && p.PersonId == own.Person.Id && p.Status == ProposalStatus.Pending)
            .ToListAsync(ct);
        // With several pending proposals for one field, only the most recently proposed value is
        // kept, for example the newer of two phone numbers.
        Pending = rows.GroupBy(p => p.Field)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(p => p.ProposedAt).First().NewValue);
        return own;
    }

    /// <summary>Het soort document onder de naam die het krijgt wanneer de controle het heeft herkend.</summary>
    public string KindName(string? kind) => kind switch
    {
        "passport" => L["Passport"].Value,
        "id-card" => L["ID card"].Value,
        "residence-permit" => L["Residence permit"].Value,
        "driving-licence" => L["Driving licence"].Value,
        null => L["Being read..."].Value,
        _ => L["Other document"].Value,
    };
}
