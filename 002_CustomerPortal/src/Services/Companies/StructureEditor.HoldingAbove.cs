/*
 * Creates a private limited holding above a capital company and moves the chosen persons' current
 * shareholdings onto it. It checks the company, creates the holding through NewCompanyAsync and
 * reads the holding's id from the returned key. It then removes the persons' shareholder roles in
 * the company and gives each of them shareholder and director roles in the holding. Next it moves
 * the company under the holding, links the holding as its director and copies the company's
 * contacts to the holding. Errors reported after the holding exists do not stop the remaining
 * steps; they are collected, and a log entry is saved at the end.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

public partial class StructureEditor
{
    /// <summary>
    /// Puts a new holding above a company, owned and directed by the given persons.
    /// </summary>
    /// <param name="companyId">the customer</param>
    /// <param name="personIds">the persons who hold the holding</param>
    /// <param name="name">the holding's DBA name</param>
    /// <param name="asClient">claim the holding at once</param>
    /// <param name="ct">cooperative cancellation</param>
    /// <returns>what was done</returns>
    public async Task<Outcome> CreateHoldingAboveAsync(
        Guid companyId,
        string? name,
        IReadOnlyCollection<Guid> personIds,
        bool? asClient,
        CancellationToken ct)
    {
        // Only the fields needed for the checks are read; a company without a profile gets
        // LegalForm.Unknown, so it goes through the capital-company check like any other form.
        var company = await Db.Customers
            .AsNoTracking()
            .Where(c => c.Id == companyId)
            .Select(c => new
            {
                c.Id,
                c.DisplayName,
                c.ParentCustomerId,
                Form = c.Profile == null ? LegalForm.Unknown : c.Profile.LegalForm,
            })
            .SingleOrDefaultAsync(ct);
        if (company == null)
        {
            return Outcome.Error(L["This company no longer exists."]);
        }

        if (!LegalStructureRules.IsCapitalCompany(company.Form))
        {
            return Outcome.Error(L["Only a BV or NV can have a holding above it."]);
        }

        // A company that already sits under a parent cannot get a second one above it.
        if (company.ParentCustomerId != null)
        {
            return Outcome.Error(L["{0} already has a parent company.", company.DisplayName]);
        }

        if (personIds.Count == 0)
        {
            return Outcome.Error(L["Choose who owns the holding."]);
        }

        var made = await NewCompanyAsync(
            companyId, name, null, LegalForm.PrivateLimitedCompany, null, asClient, ct);
        // The key must parse to kind 'c' to give the holding's id. A failure from NewCompanyAsync
        // is returned unchanged; an unusable key on success gives a generic error instead.
        var parsed = made.Ok ? StructureKeys.Parse(made.Key) : null;
        if (!made.Ok || parsed == null || parsed.Value.Kind != 'c')
        {
            return made.Ok ? Outcome.Error(L["The holding could not be made."]) : made;
        }

        var holdingId = parsed.Value.id;
        var today = Today();
        // Only the chosen persons' shareholder roles that have no end date, or end today or later,
        // are taken over.
        var roles = await Db.PersonCompanyRoles
            .AsNoTracking()
            .Where(r => r.CustomerId == companyId
                && personIds.Contains(r.PersonId)
                && r.Role == CompanyRole.Shareholder
                && (r.EndDate == null || r.EndDate >= today))
            .ToListAsync(ct);

        // Other shareholders, or a company above, keep part of the company
        var shared = await Db.PersonCompanyRoles
            .AsNoTracking()
            .AnyAsync(
                r => r.CustomerId == companyId
                    && !personIds.Contains(r.PersonId)
                    && r.Role == CompanyRole.Shareholder
                    && (r.EndDate == null || r.EndDate >= today),
                ct)
            || await Db.CompanyRelations
                .AsNoTracking()
                .AnyAsync(
                    r => r.CustomerId == companyId && r.Role == CompanyRole.Shareholder,
                    ct);

        // Exposure is the total percentage the chosen persons hold, and only when every matched
        // role has a percentage. For example, 30 and 20 give 50, while one missing percentage
        // gives null.
        decimal? exposure = roles.Count > 0 && roles.All(r => r.SharePercent.HasValue)
            ? roles.Sum(r => r.SharePercent!.Value)
            : null;
        // The holding gets 100 percent of the company when nobody else holds a share; otherwise it
        // gets only the owners' exposure, which may be null.
        decimal? share = shared ? exposure : 100;

        // The holding takes over the shares of the persons above it
        foreach (var roleId in roles.Select(r => r.Id))
        {
            // The old roles are removed before the holding's roles are added.
            await Persons.RemoveRoleAsync(roleId, ct);
        }

        var problems = new List<string>();
        foreach (var personId in personIds.Distinct())
        {
            var percentage = roles.Where(r => r.PersonId == personId)
                .Select(r => r.SharePercent)
                .FirstOrDefault();
            // A single entry in personIds gets 100; otherwise shares are rescaled to the holding.
            // With 30 and 20 out of 50, the owners get 60.00 and 40.00. A person without a matched
            // percentage gets null. Count is taken before Distinct, so a repeated id takes the
            // rescaling path.
            decimal? taken = personIds.Count == 1
                ? 100
                : percentage is { } part && exposure is > 0
                    ? Math.Round(part / exposure.Value * 100m, 2)
                    : null;
            foreach (var role in new[] { CompanyRole.Shareholder, CompanyRole.Director })
            {
                var done = await Persons.AddRoleWithNoticeAsync(
                    new RoleInput(
                        personId,
                        holdingId,
                        role,
                        role == CompanyRole.Shareholder ? taken : null, false, null, null, null),
                    ct);
                if (done.Error != null)
                {
                    problems.Add(done.Error);
                }
            }
        }

        // The company is linked to the holding as director only if the move succeeds. A null
        // result from LinkRealAsync is not counted as a problem.
        var moved = await Groups.MoveAsync(companyId, holdingId, share, ct);
        if (!moved.Ok)
        {
            problems.Add(moved.Message!);
        }
        else
        {
            // The holding directs the company below it
            var linked = await LinkRealAsync(
                false, holdingId, companyId, CompanyRole.Director, null, ct);
            if (linked != null && !linked.Ok)
            {
                problems.Add(linked.Message!);
            }
        }

        // The company's contacts become contacts of the holding as well
        var contacts = await Db.PersonCompanyRoles
            .AsNoTracking()
            .Where(r => r.CustomerId == companyId
                && r.Role == CompanyRole.Contact
                && (r.EndDate == null || r.EndDate >= today))
            .Select(r => r.PersonId)
            .Distinct()
            .ToListAsync(ct);
        // Results of these contact roles are not checked, so a failure here adds no problem.
        foreach (var personId in contacts)
        {
            await Persons.AddRoleWithNoticeAsync(
                new RoleInput(personId, holdingId, CompanyRole.Contact, null, false, null, null, null),
                ct);
        }

        // The holding's name is read back from the database, because the name passed in may be
        // null.
        var holdingName = await Db.Customers.AsNoTracking()
            .Where(c => c.Id == holdingId)
            .Select(c => c.DisplayName)
            .SingleAsync(ct);
        Log.Add(
            "group.holding_above",
            companyId,
            "Customer",
            companyId.ToString(),
            new
            {
                Company = company.DisplayName,
                Holding = holdingName,
                HoldingId = holdingId,
                Owners = personIds,
                Share = Plain(share),
                Client = asClient == true ? "Yes" : "No (structure only)",
            },
            null,
            null);
        // Changes are saved whether or not problems were collected. The result still carries the
        // holding's key but is marked failed when any problem occurred.
        await Db.SaveChangesAsync(ct);
        var message = L["{0} made above {1}: it owns the shares and is director.",
            holdingName,
            company.DisplayName].Value;
        return problems.Count == 0
            ? new Outcome(true, message, made.Key)
            : new Outcome(false, message + " " + string.Join(" ", problems), made.Key);
    }
}
