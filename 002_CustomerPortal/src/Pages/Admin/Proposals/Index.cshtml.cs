using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.SelfService;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Proposals
{
    public class IndexModel : PageModel
    {
        private readonly PersonProposals proposals;
        private readonly DocumentRequestService requests;
        private readonly AppDbContext db;
        private readonly IStringLocalizer<SharedResource> L;

        public IndexModel(PersonProposals proposals, DocumentRequestService requests, AppDbContext db, IStringLocalizer<SharedResource> L)
        {
            this.proposals = proposals;
            this.requests = requests;
            this.db = db;
            this.L = L;
        }

        [BindProperty(SupportsGet = true)]
        public Guid? CustomerId { get; set; }

        public List<CustomerGroup> Groups { get; private set; } = new();

        // One proposed change, shown inside its customer's section. Person is the name dossier
        // the change belongs to (the company for a company field), Current what the filing holds
        // now, IsNew a name collected for someone who has no dossier yet.
        public sealed record Row(PersonProposal Proposal, string Person, string? Current, bool IsNew);

        // The change requests of one customer, awaiting assessment.
        public sealed record CustomerGroup(Guid CustomerId, string Name, List<Row> Rows);

        public async Task<IActionResult> OnGetAsync()
        {
            var viewer = await requests.ViewerAsync(User);
            // A viewer who neither sees everything nor acts as an account manager has no queue to
            // look at.
            if (!viewer.SeesAll && viewer.AccountManagerId is null) return Forbid();

            // Only pending proposals from the viewer's visible set are listed, optionally narrowed
            // to one customer.
            var queued = await proposals.Visible(viewer).AsNoTracking().Include(p => p.Customer)
                .Where(p => p.Status == ProposalStatus.Pending
                            && (CustomerId == null || p.CustomerId == CustomerId))
                .ToListAsync();

            // Names and filing details behind the queue, fetched once for the loaded page rather
            // than asked again for every row.
            var personIds = queued.Where(p => p.PersonId != null).Select(p => p.PersonId!.Value).Distinct().ToList();
            var people = await db.Persons.AsNoTracking().Where(p => personIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
            var companyIds = queued.Where(PersonProposals.IsCompanyProposal).Select(p => p.CustomerId).Distinct().ToList();
            var profiles = await db.CompanyProfiles.AsNoTracking().Where(p => companyIds.Contains(p.CustomerId)).ToDictionaryAsync(p => p.CustomerId);
            // Parent profiles are loaded only for customers that have company changes queued.
            // OfType<Guid> drops customers without a parent.
            var parentIds = queued.Where(PersonProposals.IsCompanyProposal).Select(p => p.Customer.ParentCustomerId).OfType<Guid>().Distinct().ToList();
            var parentKvk = await db.CompanyProfiles.AsNoTracking().Where(p => parentIds.Contains(p.CustomerId)).ToDictionaryAsync(p => p.CustomerId, p => p.KvkNumber);

            Row Row(PersonProposal p)
            {
                // A company change names the company; its current value may draw on the parent's KvK number.
                if (PersonProposals.IsCompanyProposal(p))
                {
                    // A customer without a parent, or whose parent has no profile on this page,
                    // passes null as the parent KvK number.
                    var parent = p.Customer.ParentCustomerId is { } pid ? parentKvk.GetValueOrDefault(pid) : null;
                    return new Row(p, p.Customer.DisplayName, PersonProposals.CurrentCompany(p.Customer, profiles.GetValueOrDefault(p.CustomerId), p.Field, parent), false);
                }
                if (p.PersonId is { } id && people.TryGetValue(id, out var person))
                {
                    // For RelationSince the row shows the OldValue stored on the proposal rather
                    // than reading the field off the person.
                    var current = p.Field == "RelationSince" ? p.OldValue : PersonProposals.Current(person, p.Field);
                    return new Row(p, person.DisplayName, current, false);
                }

                // The person does not exist yet; assembling their name from what their other
                // queued changes say is the closest the queue can get to a preview.
                var group = queued.Where(x => x.NewPersonKey == p.NewPersonKey).ToList();
                // Parts are joined in the order first name, prefix, last name, and missing parts
                // are dropped. For example, FirstName "Anna" and LastName "Berg" with no prefix
                // give "Anna Berg". With none of the three queued, the name is empty.
                var name = string.Join(" ", new[] { "FirstName", "NamePrefix", "LastName" }
                    .Select(f => group.FirstOrDefault(x => x.Field == f)?.NewValue).Where(v => v != null));
                return new Row(p, name, null, IsNew: true);
            }

            // Groups sort by customer display name, and rows within a group run oldest proposal
            // first. Grouping is by customer id, so a customer stays one group even when
            // AsNoTracking gives each proposal its own Customer instance.
            Groups = queued.GroupBy(p => p.CustomerId).OrderBy(g => g.First().Customer.DisplayName)
                .Select(g => new CustomerGroup(g.Key, g.First().Customer.DisplayName, g.OrderBy(p => p.ProposedAt).Select(Row).ToList()))
                .ToList();
            return Page();
        }

        public async Task<IActionResult> OnPostApproveAsync(List<Guid> ids, Guid? only, string? note)
        {
            var viewer = await requests.ViewerAsync(User);
            // When a single id is given in only, the batch in ids is ignored.
            var (moved, errors) = await proposals.ApproveAsync(viewer, only is { } one ? new() { one } : ids,
                note, User.Identity?.Name ?? "", HttpContext.RequestAborted);
            // Errors are reported alongside the count, so a partly failed batch still shows how
            // many were applied.
            if (errors.Count > 0) TempData["Error"] = string.Join(" ", errors);
            TempData["Message"] = L["{0} approved and applied.", moved].Value;
            // The customer filter is carried into the redirect so the page reopens on the same
            // customer.
            return RedirectToPage(new { customerId = CustomerId });
        }

        public async Task<IActionResult> OnPostRejectAsync(List<Guid> ids, Guid? only, string? note)
        {
            var viewer = await requests.ViewerAsync(User);
            var moved = await proposals.RejectAsync(viewer, only is { } one ? new() { one } : ids,
                note, User.Identity?.Name ?? "", HttpContext.RequestAborted);
            TempData["Message"] = L["{0} rejected.", moved].Value;
            return RedirectToPage(new { customerId = CustomerId });
        }
    }
}
