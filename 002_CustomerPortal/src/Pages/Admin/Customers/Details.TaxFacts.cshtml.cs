/*
 * Handles two admin form posts on a customer's tax overview: recording a yes/no allowance fact for
 * a household or one of its people, and recording who holds a bank account in a given year. Each
 * handler checks its input and the caller's tax access, returning NotFound on bad input. It then
 * replaces any stored row for the same year and key, writes an audit entry carrying the removed
 * value, saves, and redirects back to that year's tax view with a message.
 */
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Imports;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Tax;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Pages.Admin.Customers;

public partial class DetailsModel : PageModel
{
    public async Task<IActionResult> OnPostTaxFact(int year, string label, string key,
        [FromServices] DocumentRequestService requests, string? value, [FromServices] TaxOverviewService overviews)
    {
        // Only known keys, inside the year range, with an empty, yes or no value.
        if (!await this.MayUseTaxAsync(requests)
            || !DetailsModel.TaxInput.ValidYear(year) || !AllowanceFacts.IsKnown(key)
            || value != null && value != "" && value != "yes" && value != "no")
        {
            return this.NotFound();
        }
        // A per-person row's label is one of the household's people; any
        // other key belongs to the household.
        var perPerson = key == "insured" || key == "residence";
        if (perPerson)
        {
            var overview = await overviews.BuildAsync(this.Id, year);
            // The allowed people are the person ids in the year's allowance results. OfType drops
            // null ids, and a missing Allowances block gives an empty set, so every per-person
            // post is then refused.
            var insured = overview.Allowances?.Results
                              .Select(r => r.PersonId)
                              .OfType<Guid>()
                              .Select(g => g.ToString())
                              .ToHashSet()
                          ?? [];
            if (!insured.Contains(label ?? ""))
            {
                return this.NotFound();
            }
        }
        else if (label != "household")
        {
            return this.NotFound();
        }

        // One fact per year per thing: drop whatever is there, then one row
        // when something was said. Saying "no" is not the same as not saying,
        // and the screen can tell the two apart.
        var existing = await _db.TaxOverviewEntries
            .Where(e => e.CustomerId == this.Id && e.Year == year
                        && e.Kind == TaxEntryKind.AllowanceFact && e.Label == label && e.FactKey == key)
            .ToListAsync();
        // The removed rows stay in the existing list, so the audit entry below can still report
        // the previous answer.
        _db.TaxOverviewEntries.RemoveRange(existing);
        // An empty or null value only clears the fact, so the post doubles as a reset.
        if (value == "yes" || value == "no")
        {
            _db.TaxOverviewEntries.Add(new TaxOverviewEntry
            {
                Id = Guid.NewGuid(),
                CustomerId = this.Id,
                Year = year,
                Kind = TaxEntryKind.AllowanceFact,
                Label = label,
                FactKey = key,
                // A yes/no, held as amount 1 for yes and 0 for no.
                Amount = value == "yes" ? 1m : 0m,
                CreatedAt = _clock.GetUtcNow(),
                CreatedByName = this.ActorName()
            });
        }
        // Person facts are audited against the person id held in label, household facts against
        // the customer id. A cleared value is logged as null.
        _audit.Add("tax_overview.allowance_fact_set", this.Id, perPerson ? "Person" : "Customer",
            perPerson ? label : this.Id.ToString(),
            new { Year = year, Key = key, Value = string.IsNullOrEmpty(value) ? null : value,
                Previous = existing.Select(o => o.Amount == 1m ? "yes" : "no").FirstOrDefault() });
        // This one save commits the removal and the insert together.
        await _db.SaveChangesAsync();
        this.TempData["Message"] = _L["Saved."].Value;

        return this.BackToTax(year);
    }

    public async Task<IActionResult> OnPostTaxAccountHolder(int year, string account, string? holding,
        string? coHolder, [FromServices] DocumentRequestService requests, string? share)
    {
        // Normalises the account so that "de12 3456…" and "DE123456…" match the same stored rows.
        // A null account becomes empty and fails the pattern check below.
        account = (account ?? "").Replace(" ", "").ToUpperInvariant();
        // A child of the household arrives as its person id; the co-holder
        // is stored as the child's name.
        if ((holding ?? "").StartsWith("child:", StringComparison.Ordinal))
        {
            // Strips the six-character "child:" prefix. If the rest is not a Guid, that raw text
            // is kept as the co-holder name.
            coHolder = holding![6..];
            if (Guid.TryParse(coHolder, out var childId))
            {
                var child = await _db.Persons.AsNoTracking().Where(p => p.Id == childId)
                    .Select(p => new { p.DisplayName, p.FirstName, p.LastName })
                    .FirstOrDefaultAsync();
                if (child == null)
                {
                    return this.NotFound();
                }
                // Prefers the display name and falls back to first plus last name, trimmed in case
                // either part is empty.
                coHolder = string.IsNullOrWhiteSpace(child.DisplayName)
                    ? (child.FirstName + " " + child.LastName).Trim()
                    : child.DisplayName;
            }
            holding = nameof(AccountHolding.MinorChild);
        }
        // TryParse also accepts numeric strings, so IsDefined is needed to reject an undefined
        // number such as "99". The account must be two letters, two digits, then 8 to 30 letters
        // or digits.
        if (!Enum.TryParse<AccountHolding>(holding, out var hold) || !Enum.IsDefined(hold)
            || (!await this.MayUseTaxAsync(requests))
            || !DetailsModel.TaxInput.ValidYear(year)
            || !Regex.IsMatch(account, @"^[A-Z]{2}[0-9]{2}[A-Z0-9]{8,30}$"))
        {
            return this.NotFound();
        }
        // A joint holding with a blank share counts as 50, and with a share of "40" counts as 40.
        // Own is 100 and every other holding is 0. A null from Amount ends at the check below.
        var percent = hold is AccountHolding.JointWithPartner or AccountHolding.JointWithOther
            ? (string.IsNullOrWhiteSpace(share) ? 50m : TaxOverviewService.Amount(share))
            : hold == AccountHolding.Own ? 100m : 0m;
        // A bad share is reported on the page rather than as NotFound.
        if (percent is null || percent < 0 || percent > 100)
        {
            this.TempData["Error"] = _L["Enter a share between 0 and 100 percent."].Value;
            return this.BackToTax(year);
        }

        var existing = await _db.TaxAccountHolders
            .Where(h => h.CustomerId == this.Id && h.Year == year && h.Account == account)
            .ToListAsync();
        _db.TaxAccountHolders.RemoveRange(existing);
        // Share is rounded to two places with decimal.Round's default midpoint-to-even, so 33.345
        // becomes 33.34. A co-holder name is kept only for JointWithOther and MinorChild, capped
        // through Cut at 200.
        var row = new TaxAccountHolder
        {
            Id = Guid.NewGuid(),
            CustomerId = this.Id,
            Year = year,
            Account = account,
            Holding = hold,
            Share = decimal.Round(percent.Value, 2),
            CoHolder = hold is AccountHolding.JointWithOther or AccountHolding.MinorChild
                ? DetailsModel.TaxInput.Cut(coHolder, 200)
                : null,
            CreatedAt = _clock.GetUtcNow(),
            CreatedByName = this.ActorName()
        };
        _db.TaxAccountHolders.Add(row);
        // The account is masked in the log. Previous describes the first row removed, or is null
        // when there was none.
        _audit.Add("tax_overview.account_holder_set", this.Id, nameof(TaxAccountHolder), row.Id.ToString(),
            new { Year = year, Account = CustomerPortal.Services.Recognition.BankBalanceFacts.Mask(account), Holding = hold.ToString(),
                row.Share, row.CoHolder,
                Previous = existing.Select(o => new { Holding = o.Holding.ToString(), o.Share, o.CoHolder }).FirstOrDefault() });
        await _db.SaveChangesAsync();
        this.TempData["Message"] = _L["Account holder saved."].Value;

        return this.BackToTax(year);
    }
}
