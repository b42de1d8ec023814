using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.IncomingMail;

/// <summary>
/// Mail that needs human attention. Unknown senders are sorted one by one.
/// </summary>
[Authorize(Policy = Services.Policies.Admin)]
public class IndexModel : PageModel
{
    /// <summary>
    /// Unknown is capped at this many while UnknownTotal counts them all, so the page can say how
    /// many are not shown.
    /// </summary>
    public const int PageSize = 50;

    private readonly AppDbContext db;
    private readonly IncomingMailReader reader;
    private readonly IStringLocalizer<SharedResource> L;

    public IndexModel(AppDbContext db, IncomingMailReader reader, IStringLocalizer<SharedResource> L)
    {
        this.db = db;
        this.reader = reader;
        this.L = L;
    }

    public List<Data.IncomingMail> Unknown { get; private set; } = new();
    public int UnknownTotal { get; private set; }

    public List<(Data.IncomingMail Mail, string CustomerName)> RecentlyLinked { get; private set; } = new();

    /// <summary>Candidates for each mail that is being sorted.</summary>
    public Dictionary<Guid, List<(Guid Id, string Name)>> Choices { get; } = new();

    [BindProperty(SupportsGet = true)]
    public Guid? Mail { get; set; }

    /// <summary>Search on the mail being sorted.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Q { get; set; }

    public async Task OnGetAsync()
    {
        UnknownTotal = await db.IncomingMails
            .CountAsync(m => m.Status == IncomingMailStatus.UnknownSender);

        // The candidates are stored on the mail as keys, not names. Resolve them once.
        var unknown = from m in db.IncomingMails
                       .AsNoTracking()
                      where m.Status == IncomingMailStatus.UnknownSender
                      orderby m.ReceivedAt descending
                      select m;
        Unknown = await unknown.Take(PageSize).ToListAsync();
        foreach (var m in Unknown)
        {
            // A key that does not parse becomes Guid.Empty instead of being dropped, so the list
            // keeps one entry per stored key; empty or null input gives no candidates.
            var candidateIds = (m.CandidateCustomerIds ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => Guid.TryParse(x, out var g) ? g : Guid.Empty)
                .ToList();

            // Archived clients are never offered, even when the address matched them; a mail whose
            // keys all point to archived clients gets an empty list but still an entry in Choices.
            var candidates =
                from c in db.Customers
                           .AsNoTracking()
                where candidateIds.Contains(c.Id) && c.Status != CustomerStatus.Archived
                orderby c.DisplayName
                select new { c.Id, c.DisplayName };
            var found = await candidates.ToListAsync();

            Choices[m.Id] = found.Select(c => (c.Id, c.DisplayName)).ToList();
        }

        // The search box: the office types part of a name or a number and gets clients instead of guessing
        // from the address. Only for the mail being sorted, so it changes nothing anywhere else.
        if (Mail is Guid id && Choices.TryGetValue(id, out var forThisMail))
        {
            // The search only runs when the selected mail is among the first PageSize unknown
            // mails, because Choices holds only those.
            var q = Q?.Trim();
            // Fewer than two characters after trimming means no search, so a single letter cannot
            // pull in a broad set of clients.
            if (q is not null && q.Length >= 2)
            {
                // Escape %, _ and \ in the user input so they are matched literally.
                var like = "%" + q.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
                // The client key is compared exactly with the trimmed text rather than with the
                // escaped pattern, and at most ten results come back.
                var found = await db.Customers.AsNoTracking()
                    .Where(c => c.Status != CustomerStatus.Archived
                                && (EF.Functions.Like(c.DisplayName, like, "\\")
                                    || (c.Profile != null && EF.Functions.Like(c.Profile.Email ?? "", like, "\\"))
                                    || c.CustomerKey == q
                                    || EF.Functions.Like(c.Reference ?? "", like, "\\")))
                    .OrderBy(c => c.DisplayName).Take(10)
                    .Select(c => new { c.Id, c.DisplayName }).ToListAsync();

                // Add the search results after the address matches, leaving out the ones already offered.
                forThisMail.AddRange(found
                    .Where(f => forThisMail.All(c => c.Id != f.Id))
                    .Select(f => (f.Id, f.DisplayName)));
            }
        }

        // The ones already dealt with, shown again so a mistake can be fixed.
        var on2 =
            from m in db.IncomingMails
            where m.Status == IncomingMailStatus.Linked
                  && m.CustomerId != null
            orderby m.ReceivedAt descending
            select m;

        // Only the ten most recently received linked mails are shown, regardless of when they were
        // linked.
        var recent = await on2.AsNoTracking().Take(10).ToListAsync();
        var linkedIds = recent
            .Select(m => m.CustomerId!.Value)
            .Distinct()
            .ToList();

        var names = await db.Customers.AsNoTracking()
            .Where(c => linkedIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.DisplayName);

        // A client missing from the lookup shows with an empty name rather than dropping the mail
        // from the list.
        RecentlyLinked = recent.Select(m => (m,
                names.GetValueOrDefault(m.CustomerId!.Value) ?? "")).ToList();
    }

    public async Task<IActionResult> OnPostLinkAsync(Guid mailId, Guid? customerId)
    {
        if (customerId is not Guid id)
        {
            TempData["Error"] = L["Choose a client first."].Value;
            // Passing the mail back reopens the same mail so the office can pick a client without
            // finding it again.
            return RedirectToPage(new { mail = mailId });
        }

        // A null result means success; any other value is the message shown to staff as the error.
        var problem = await reader.LinkAsync(mailId, id, StaffId,
            User.Identity?.Name);

        TempData[problem is null ? "Message" : "Error"]
            = problem ?? L["Linked. The attachments are with the client's documents."].Value;
        return RedirectToPage();
    }

    /// <summary>Not for the client. It leaves the mailbox alone and will not be offered again.</summary>
    public async Task<IActionResult> OnPostIgnoreAsync(Guid mailId)
    {
        var ignored = await reader.IgnoreAsync(mailId, StaffId, User.Identity?.Name);
        TempData["Message"] = ignored
            ? L["Ignored. The email stays in the mailbox."].Value
            : L["This email or client no longer exists."].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// Throws when the signed-in user has no name identifier claim or it is not a Guid.
    /// </summary>
    private Guid StaffId
        => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
}
