/*
 * Fills the company screen's state before a handler does its own work. If there is no customer
 * with Id, it returns false at once and leaves every other property unset, so callers must check
 * the result first. Otherwise it reads the profile, client kind, SBI activities, locations, parent
 * and subsidiaries, advisor choices, logo version, the 20 latest audit events and the waiting
 * company proposals. The customer is the only read with tracking, so changes to it can be saved
 * through the same context.
 */
namespace CustomerPortal.Pages.Admin.Customers;

using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.SelfService;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;

/// <summary>The loading that every handler of the company screen starts with.</summary>
public partial class CompanyModel
{
    /// <summary>
    /// Reads the company, its profile, activities, locations and waiting proposals. False when
    /// there is no company with this id.
    /// </summary>
    private async Task<bool> LoadAsync()
    {
        var ct = HttpContext.RequestAborted;
        Customer = await db.Customers.Include(c => c.Profile).SingleOrDefaultAsync(c => c.Id == Id, ct);
        if (Customer == null) return false;
        Profile = await profiles.GetAsync(Id, ct);
        Kind = ClientKinds.Of(Profile.LegalForm, Customer.IsZzp);

        Activities = await sbi.GetAsync(Id, ct);
        // On a POST, Sbi and SbiMain are not rebuilt from the stored activities, so a page shown
        // again after a post keeps whatever the handler already holds in them.
        if (!HttpMethods.IsPost(Request.Method))
        {
            Sbi = Activities.Select(a => new SbiRow { Code = a.Code, Description = a.Description }).ToList();
            // FindIndex gives -1 when no activity is main, which becomes null; when the main
            // activity is the third one, SbiMain is 2.
            SbiMain = Activities.FindIndex(a => a.IsMain) is >= 0 and var index ? index : null;
        }
        Locations = await locations.ListAsync(Id, ct);
        PossibleDuplicates = await DuplicateLocations.PossibleAsync(db, Id, ct);
        Kvk = await kvk.SettingsAsync(ct);

        Parent = Customer.ParentCustomerId is { } parentId
            ? await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == parentId, ct)
            : null;
        Subsidiaries = await db.Customers.AsNoTracking().Where(c => c.ParentCustomerId == Id)
            .OrderBy(c => c.DisplayName).ToListAsync(ct);
        Advisors = await db.AccountManagers.AsNoTracking().OrderBy(m => m.DisplayName)
            .Select(m => new SelectListItem(m.DisplayName, m.Id.ToString())).ToListAsync(ct);
        LogoVersion = await db.CompanyLogos.AsNoTracking().Where(l => l.CustomerId == Id)
            .Select(l => l.Version).SingleOrDefaultAsync(ct);
        PendingRequestedBy = Profile.PendingIbanRequestedByUserId is { } askedBy
            ? await db.Users.AsNoTracking().Where(u => u.Id == askedBy).Select(u => u.DisplayName ?? u.Email).SingleOrDefaultAsync(ct)
            : null;
        Events = await db.AuditEvents.AsNoTracking().Where(e => e.CustomerId == Id)
            .OrderByDescending(e => e.At).Take(20).ToListAsync(ct);

        var viewer = await requests.ViewerAsync(User, ct);
        MayReview = viewer.MayManage(Customer.AccountManagerId);
        // The status filter runs in the database, but IsCompanyProposal is applied after
        // ToListAsync, in memory, because EF cannot translate an arbitrary method.
        var pending = (await db.PersonProposals.AsNoTracking()
                .Where(p => p.CustomerId == Id && p.Status == ProposalStatus.Pending).ToListAsync(ct))
            .Where(PersonProposals.IsCompanyProposal).ToList();
        // A viewer who may not manage this customer's account manager gets an empty Proposals and
        // only the number waiting in OtherProposals.
        Proposals = MayReview ? pending.GroupBy(p => p.Field).ToDictionary(g => g.Key, g => g.ToList()) : [];
        OtherProposals = MayReview ? 0 : pending.Count;
        return true;
    }
}
