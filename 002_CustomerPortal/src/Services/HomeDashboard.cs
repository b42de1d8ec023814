using System.ComponentModel;
using System.Linq.Expressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services;

/// <summary>
/// The numbers and the lists on the home page.
///
/// Every count that involves a <see cref="Customer"/> is narrowed by the
/// caller's <see cref="WwftViewer"/>, so an account manager's home shows
/// their own companies and <i>not</i> the whole book.
/// </summary>
public class HomeDashboard
{
    private readonly AppDbContext _db;
    private readonly PersonPhotos _photos;
    private readonly TimeProvider _clock;
    private readonly StaffScopes _scopes;

    /// <summary>The window the birthday list looks ahead.</summary>
    public const int BirthdayDays = 7;

    /// <summary>The window the company anniversaries look ahead.</summary>
    public const int AnniversaryDays = 14;

    /// <summary>How far ahead the list of expiring invitations looks.</summary>
    public const int InvitationDays = 3;

    /// <summary>Each list is a pocket, not an inbox. The full list of any of
    /// them is the page that owns it.</summary>
    private const int ListSize = 5;

    public HomeDashboard(
        AppDbContext db,
        PersonPhotos photos,
        TimeProvider clock,
        StaffScopes scopes)
    {
        _db = db;
        _photos = photos;
        _clock = clock;
        _scopes = scopes;
    }

    /// <summary>Who is looking, for the client's narrowing.</summary>
    public async Task<WwftViewer> ViewerAsync(
        System.Security.Claims.ClaimsPrincipal user,
        CancellationToken ct = default)
    {
        var s = await _scopes.ForAsync(user, ct);
        // The viewer carries only the two scope values that the narrowing uses.
        return new WwftViewer(s.SeesAll, s.AccountManagerId);
    }

    /// <summary>Today, as the WWFT service counts it.</summary>
    public DateOnly Today() => WwftService.Today(_clock);

    /// <summary>Five, ten, fifteen — the round years.</summary>
    public static bool IsMilestone(int years) => years > 0 && years % 5 == 0;

    /// <summary>
    /// The next time a month-and-day falls, on or after
    /// <paramref name="today"/>. A 29 February celebrated in a year with
    /// none is kept on the 28th.
    /// </summary>
    public static DateOnly NextAnniversary(DateOnly date, DateOnly today)
    {
        var value = OnYear(date, today.Year);
        // A date that falls today counts as the next one, so a birthday today shows as 0 days
        // away.
        return value >= today
            ? value
            : OnYear(date, today.Year + 1);
    }

    /// <summary>
    /// Clamping the day keeps the constructor from throwing: 29 February on a non-leap year becomes
    /// 28 February, because DaysInMonth(2025, 2) is 28.
    /// </summary>
    private static DateOnly OnYear(DateOnly date, int year) =>
        new(year, date.Month, Math.Min(date.Day, DateTime.DaysInMonth(year, date.Month)));

    /// <summary>Only the months a window touches, for the <c>IN</c> the
    /// month check translates to.</summary>
    private static List<int> Months(DateOnly today, int days) =>
        Enumerable.Range(0, days + 1).Select(d => today.AddDays(d).Month).Distinct().ToList();

    /// <summary>Everything the home page shows.</summary>
    public async Task<HomeDashboardView> LoadAsync(
        WwftViewer viewer, Guid userId, CancellationToken ct = default)
    {
        var today = Today();
        var now = _clock.GetUtcNow();
        var all = viewer.SeesAll;
        var manager = viewer.AccountManagerId;

        var view = new HomeDashboardView { SeesAll = all, Today = today };

        // The books being looked at. The structure-only and the archived
        // are neither a company on the books nor anyone's to be asked about.
        var companies = _db.Customers.AsNoTracking().Where(c =>
            c.Status != CustomerStatus.Archived &&
            c.Status != CustomerStatus.StructureOnly &&
            (all || (manager != null && c.AccountManagerId == manager)));

        view.ActiveCustomers = await companies.CountAsync(c => c.Status == CustomerStatus.Active, ct);
        // Customer users with no customer do not match in the narrowed view, because the
        // comparison on a missing customer is never true.
        view.CustomerUsers = await _db.Users.CountAsync(u =>
            u.UserType == UserType.Customer && u.IsActive &&
            (all || (manager != null && u.Customer!.AccountManagerId == manager)), ct);
        view.OpenInvitations = await _db.Invitations.CountAsync(i =>
            i.RedeemedAt == null && i.RevokedAt == null && i.ExpiresAt > now &&
            (all || (manager != null && i.Customer != null && i.Customer.AccountManagerId == manager)), ct);
        // Families are counted over the whole book, even when the view is narrowed to one manager.
        view.Families = await _db.Families.CountAsync(ct);
        // Structures are not narrowed by the companies query, so structure-only customers are
        // counted here. Private individuals are left out, and a customer with no profile still
        // counts.
        view.Structures = await _db.Customers.CountAsync(c =>
            c.Status != CustomerStatus.Archived &&
            (c.Profile == null || c.Profile.LegalForm != LegalForm.PrivateIndividual) &&
            (all || (manager != null && c.AccountManagerId == manager)), ct);

        await LoadBirthdaysAsync(view, all, manager, today, ct);
        await LoadAnniversariesAsync(view, companies, today, ct);
        await LoadWwftAsync(view, companies, today, ct);
        await LoadOtherAsync(view, companies, all, manager, userId, today, now, ct);

        return view;
    }

    /// <summary>
    /// Everyone born <b>today or in the coming
    /// <see cref="BirthdayDays"/> days</b>, with their age on the day and a
    /// photograph where there is one.
    /// </summary>
    private async Task LoadBirthdaysAsync(
        HomeDashboardView view, bool all, Guid? manager, DateOnly today, CancellationToken ct)
    {
        var months = Months(today, BirthdayDays);
        var people = _db.Persons.AsNoTracking()
            .Where(p =>
                p.DateOfBirth != null &&
                p.DateOfDeath == null &&
                months.Contains(p.DateOfBirth!.Value.Month));

        // Outside the full view, a person has to reach the manager through at least one of these
        // links: directly, through their client customer, through a partner, through a current
        // role at a company that is not archived, or through a family.
        if (!all)
        {
            // Someone who belongs to no client customer can still be the
            // manager's through a partner; that is looked up once for the
            // whole list.
            List<Guid> unattached = manager == null
                ? []
                : await people.Where(p => p.ClientCustomerId == null).Select(p => p.Id).ToListAsync(ct);
            var partners = await Entrepreneurs.ViaPartnersAsync(_db, unattached, today, ct);

            // The partner links are resolved and narrowed to this manager in memory, so the filter
            // below only needs a plain list of ids for its Contains.
            var viaPartner = partners
                .Where(v => v.Value.AdvisorId == manager)
                .Select(v => v.Key)
                .ToList();

            people = people.Where(p => manager != null && (
                p.AccountManagerId == manager ||
                (p.ClientCustomer != null && p.ClientCustomer.AccountManagerId == manager) ||
                viaPartner.Contains(p.Id) ||
                p.CompanyRoles.Any(r => r.Customer.AccountManagerId == manager && r.Customer.Status != CustomerStatus.Archived && (r.EndDate == null || r.EndDate >= today)) ||
                _db.FamilyMembers.Any(m => m.PersonId == p.Id && m.Family.AccountManagerId == manager)));
        }

        var found = await people
            .Select(p => new
            {
                p.Id,
                p.DisplayName,
                p.FirstName,
                p.LastName,
                Born = p.DateOfBirth!.Value,
                // The company shown on the card: the first current,
                // non-accountant role, within the viewer's book.
                Company = p.CompanyRoles
                    .Where(r => r.Role != CompanyRole.Accountant && r.Customer.Status != CustomerStatus.Archived && (r.EndDate == null || r.EndDate >= today))
                    .Where(r => all || r.Customer.AccountManagerId == manager)
                    .OrderBy(r => r.Role)
                    .Select(r => r.Customer.DisplayName)
                    .FirstOrDefault(),
            })
            .ToListAsync(ct);

        // The month filter in the query only narrows the rows roughly; this is the exact test. A
        // window that starts on 28 December takes in December and January, so a 30 January
        // birthday is fetched and then dropped here at 33 days away.
        var birthdays = found
            .Select(p => (P: p, Next: NextAnniversary(p.Born, today)))
            .Where(x => x.Next.DayNumber - today.DayNumber <= BirthdayDays)
            .OrderBy(x => x.Next)
            .ThenBy(x => x.P.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var versions = birthdays.Count == 0
            ? new Dictionary<Guid, string>()
            : await _photos.VersionsAsync(birthdays.Select(x => x.P.Id), ct);

        view.Birthdays = birthdays.Select(x => new BirthdayItem(
                new PersonAvatar(
                    x.P.Id,
                    x.P.DisplayName,
                    PersonNames.AvatarLetters(x.P.FirstName, x.P.LastName, x.P.DisplayName),
                    versions.GetValueOrDefault(x.P.Id),
                    false),
                x.P.Company,
                x.Next,
                x.Next.Year - x.P.Born.Year,
                x.Next.DayNumber - today.DayNumber))
            .ToList();
    }

    /// <summary>
    /// Companies whose founding day falls in the <b>coming
    /// <see cref="AnniversaryDays"/> days</b>, round years first on the
    /// same day.
    /// </summary>
    private async Task LoadAnniversariesAsync(
        HomeDashboardView view,
        IQueryable<Customer> companies,
        DateOnly today,
        CancellationToken ct)
    {
        var months = Months(today, AnniversaryDays);
        var founded = await companies
            .Where(c => c.Profile != null && c.Profile.FoundedOn != null &&
                        months.Contains(c.Profile.FoundedOn!.Value.Month))
            .Select(c => new { c.Id, c.DisplayName, Founded = c.Profile!.FoundedOn!.Value })
            .ToListAsync(ct);

        // Anniversaries are built and filtered in memory because NextAnniversary and OnYear are
        // plain C# methods that the query cannot translate.
        view.Anniversaries = founded
            .Select(c => new
            {
                C = c,
                Next = NextAnniversary(c.Founded, today),
            })
            .Where(x => x.Next.DayNumber - today.DayNumber <= AnniversaryDays && x.Next.Year > x.C.Founded.Year)
            .Select(x => new AnniversaryItem(
                x.C.Id,
                x.C.DisplayName,
                x.C.Founded,
                x.Next,
                x.Next.Year - x.C.Founded.Year,
                x.Next.DayNumber - today.DayNumber))
            .OrderBy(x => x.On)
            .ThenByDescending(x => x.Milestone)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The WWFT file: who is overdue, who is close, and who still has no
    /// file at all — the last group is where compliance gaps hide, because a
    /// company with no file is not <i>overdue</i>, it is <i>missing</i>.
    /// </summary>
    private async Task LoadWwftAsync(
        HomeDashboardView view,
        IQueryable<Customer> companies,
        DateOnly today,
        CancellationToken ct)
    {
        // The due-soon window is 30 days, counted inclusively from today.
        var dueBy = today.AddDays(30);
        var files = await companies
            .Select(c => new
            {
                c.Id,
                c.DisplayName,
                File = _db.WwftFiles
                    .Where(f => f.CustomerId == c.Id)
                    .Select(f => new { f.CompletedAt, f.NextReviewDate, f.ReviewNeededAt })
                    .FirstOrDefault(),
                Hits = _db.WwftSanctionsHits.Count(h =>
                    h.CustomerId == c.Id && h.Status == WwftHitStatus.Possible),
            })
            .ToListAsync(ct);

        // Only a completed file has a review date that counts. A file that is started but not
        // completed is neither overdue, due soon nor counted as not started.
        var overdue = files
            .Where(c => c.File is { CompletedAt: not null, NextReviewDate: { } d } && d < today)
            .ToList();
        var dueSoon = files
            .Where(c => c.File is { CompletedAt: not null, NextReviewDate: { } d }
                        && d >= today && d <= dueBy)
            .ToList();

        view.WwftOverdue = overdue.Count;
        view.WwftDueSoon = dueSoon.Count;
        // A null File means no file row exists. This is the missing group the summary above
        // describes, and it is not the same as overdue.
        view.WwftNotStarted = files.Count(r => r.File == null);
        view.WwftOpenHits = files.Sum(r => r.Hits);
        view.WwftReviewNeeded = files.Count(r =>
            r.File is { CompletedAt: not null, ReviewNeededAt: not null });

        // Companies with open sanctions hits come first. DistinctBy keeps the first entry for each
        // company, so a company that has hits and is also overdue shows once, as a hit with no
        // date.
        view.WwftUrgent = files
            .Where(r => r.Hits > 0)
            .Select(r => new CompanyTodo(r.Id, r.DisplayName, null, r.Hits))
            .Concat(overdue.Concat(dueSoon)
                .OrderBy(r => r.File!.NextReviewDate)
                .Select(r => new CompanyTodo(r.Id, r.DisplayName, r.File!.NextReviewDate, 0)))
            .DistinctBy(t => t.CustomerId)
            .Take(ListSize)
            .ToList();
    }

    /// <summary>
    /// The work that waits on someone: overdue document requests,
    /// signatures, bank-account changes, proposals and expiring invitations.
    /// </summary>
    private async Task LoadOtherAsync(
        HomeDashboardView view,
        IQueryable<Customer> companies,
        bool all,
        Guid? manager,
        Guid userId,
        DateOnly today,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Open document requests past their due date, per company.
        var requests = await _db.DocumentRequests.AsNoTracking()
            .Where(r =>
                r.Status == DocumentRequestStatus.Open &&
                r.DueDate != null &&
                r.DueDate < today &&
                r.Customer.Status != CustomerStatus.Archived &&
                (all || (manager != null && r.Customer.AccountManagerId == manager)))
            .GroupBy(r => new { r.CustomerId, r.Customer.DisplayName })
            .Select(g => new
            {
                g.Key.CustomerId,
                g.Key.DisplayName,
                Count = g.Count(),
                Oldest = g.Min(r => r.DueDate),
            })
            .ToListAsync(ct);
        // The total counts every overdue request. The list below shows only the ListSize companies
        // with the oldest due date.
        view.OverdueRequestCount = requests.Sum(g => g.Count);
        view.OverdueRequests = requests
            .OrderBy(g => g.Oldest)
            .Take(ListSize)
            .Select(g => new CompanyTodo(g.CustomerId, g.DisplayName, g.Oldest, g.Count))
            .ToList();

        // Documents the viewer still has to sign.
        view.ToSignMyself = await _db.SigningRequests.AsNoTracking()
            .Where(r =>
                r.Status == SigningRequestStatus.Open &&
                r.Signers.Any(s => s.UserId == userId && s.IsStaff && s.Status == SignerStatus.Pending))
            .OrderBy(r => r.CreatedAt)
            .Select(r => new SigningTodo(r.Id, r.Title, r.Customer.DisplayName, r.CreatedAt))
            .Take(ListSize)
            .ToListAsync(ct);

        // Documents waiting for a customer's signature.
        var waiting = _db.SigningRequests.AsNoTracking()
            .Where(r =>
                r.Status == SigningRequestStatus.Open &&
                r.Signers.Any(s => !s.IsStaff && s.Status == SignerStatus.Pending) &&
                (all || (manager != null && r.Customer.AccountManagerId == manager)));
        view.WaitingForCustomerSignatureCount = await waiting.CountAsync(ct);
        // The list is only fetched when the count shows there is something to show, which saves a
        // second query when the count is zero.
        if (view.WaitingForCustomerSignatureCount > 0)
        {
            view.WaitingForCustomerSignature = await waiting
                .OrderBy(r => r.CreatedAt)
                .Select(r => new SigningTodo(r.Id, r.Title, r.Customer.DisplayName, r.CreatedAt))
                .Take(ListSize)
                .ToListAsync(ct);
        }

        // Bank-account change requests waiting for review.
        var pendingAccounts = companies
            .Where(c => c.Profile != null && c.Profile.PendingIban != null)
            .OrderBy(c => c.Profile!.PendingIbanRequestedAt);
        view.PendingBankAccounts = await pendingAccounts
            .Select(c => new CompanyTodo(c.Id, c.DisplayName, null, 0))
            .ToListAsync(ct);

        // Open person proposals, per company.
        var proposals = await _db.PersonProposals.AsNoTracking()
            .Where(p => p.Status == ProposalStatus.Pending &&
                        (all || (manager != null && p.Customer!.AccountManagerId == manager)))
            .GroupBy(p => new { p.CustomerId, p.Customer!.DisplayName })
            .Select(g => new { g.Key.CustomerId, g.Key.DisplayName, Count = g.Count() })
            .ToListAsync(ct);

        view.ProposalsToReview = proposals
            .OrderByDescending(p => p.Count)
            .Select(p => new CompanyTodo(p.CustomerId, p.DisplayName, null, p.Count))
            .ToList();

        // Invitations that are about to lapse — so the account manager can
        // nudge the client rather than discover the miss later.
        var soon = now.AddDays(InvitationDays);
        // This uses the same open-invitation test as OpenInvitations, with an upper bound of
        // InvitationDays from now, so every row here is part of that count.
        var expiring = await _db.Invitations.AsNoTracking()
            .Where(i =>
                i.RedeemedAt == null && i.RevokedAt == null &&
                i.ExpiresAt > now && i.ExpiresAt <= soon &&
                (all || (manager != null && i.Customer != null && i.Customer.AccountManagerId == manager)))
            .Select(i => new
            {
                i.CustomerId, i.AccountManagerId, i.Email, i.ExpiresAt,
                Company = i.Customer != null ? i.Customer.DisplayName : null,
                i.DisplayName,
            })
            .ToListAsync(ct);

        view.ExpiringInvitations = expiring
            .OrderBy(i => i.ExpiresAt)
            .Select(i => new InvitationTodo(
                i.CustomerId, i.AccountManagerId, i.Email, i.Company ?? i.DisplayName, i.ExpiresAt))
            .ToList();

        // Customers nobody is looking at: full view only.
        if (all)
        {
            // This runs only in the full view, since a narrowed view is by definition one
            // manager's own companies.
            view.WithoutActiveManager = await companies
                .Where(c => !c.AccountManager!.IsActive)
                .OrderBy(c => c.DisplayName)
                .Select(c => new CompanyTodo(c.Id, c.DisplayName, null, 0))
                .ToListAsync(ct);
        }
    }
}
