using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Persons;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Suggestions for a client file: who coordinates with us, and the proposed purpose of the assignment. Both are
/// offered, not decided on someone's behalf: they stay suggestions until someone confirms them.
/// </summary>
public static class WwftAutoFill
{
    /// <summary>The basis text of a suggestion for a natural person who directs a company that is itself a director.</summary>
    public const string DirectorOfDirector = "Director of the company that is director";

    /// <summary>
    /// Forms where the owner is the client in person. An owner role ranks first only for these
    /// forms.
    /// </summary>
    public static bool ActsInPerson(LegalForm form) =>
        form == LegalForm.SoleProprietorship || form == LegalForm.PrivateIndividual;

    /// <summary>Who coordinates with us. Preference: (0) the private client themself, the owner of a sole
    /// proprietorship, or a 100 % owner; (1) a director or partner; (2) an authorised signatory; (3) a shareholder.
    /// For a private individual only the top-ranked candidates remain.</summary>
    public static RepresentativeSuggestion? SuggestRepresentative(LegalForm form, IReadOnlyList<WwftPersonRow> people,
        IReadOnlyList<UboCandidate> ubos, IReadOnlyList<(Guid PersonId, string Name)>? directorsOfDirector = null)
    {
        // The share is kept as a number only for ordering. A missing percentage counts as 0.
        var candidates = new List<(Guid PersonId, string Name, int Rank, decimal Share, bool Director, string Basis)>();
        foreach (var p in people)
        {
            var share = p.SharePercent ?? 0;
            var director = p.Roles.Contains(CompanyRole.Director);
            var hasOtherPositions = p.Roles.Any(r => r is CompanyRole.Partner or CompanyRole.Owner or CompanyRole.Shareholder);
            (int Rank, string Basis)? rank = null;
            // The first matching branch wins. Self and sole-proprietor owner rank 0 regardless of
            // share. A 100 % holding ranks 0 only alongside a partner, owner or shareholder role.
            if (p.Roles.Contains(CompanyRole.Self)) rank = (0, "The private client themself");
            else if (p.Roles.Contains(CompanyRole.Owner) && ActsInPerson(form)) rank = (0, "Owner of the sole proprietorship");
            else if (hasOtherPositions && share >= 100) rank = (0, director ? "100 % owner and director" : "100 % owner");
            else if (director) rank = (1, share > 0 ? "Director and shareholder" : "Director");
            else if (p.Roles.Contains(CompanyRole.Partner) || p.Roles.Contains(CompanyRole.Owner)) rank = (1, "Partner");
            else if (p.Roles.Contains(CompanyRole.AuthorisedSignatory)) rank = (2, "Authorised signatory");
            else if (hasOtherPositions && share > 0) rank = (3, "Shareholder");
            // A person matching no rule, such as a 0 % shareholder with no other role, is left out
            // entirely.
            if (rank is { } r) candidates.Add((p.PersonId, p.Name, r.Rank, share, director, r.Basis));
        }

        // A director that is itself a company: the natural persons who direct that company, unless already listed.
        foreach (var b in (directorsOfDirector ?? []).Where(d => candidates.All(c => c.PersonId != d.PersonId)))
            candidates.Add((b.PersonId, b.Name, 1, 0, true, DirectorOfDirector));

        // A natural person who owns 100 % through a holding, unless already listed.
        foreach (var u in ubos.Where(u => !u.IsPseudo && u.Percent >= 100
            && candidates.All(c => c.PersonId != u.PersonId)))
            candidates.Add((u.PersonId, u.Name, 0, 100, false, "100 % owner (through a holding)"));

        // For a private individual only the top-ranked candidates remain.
        if (form == LegalForm.PrivateIndividual && candidates.Any(c => c.Rank == 0))
            candidates.RemoveAll(c => c.Rank != 0);

        // Ties within a rank go to the higher share, then directors, then name. For example, two
        // rank-1 directors with 40 and 60 % give the 60 % one first.
        var ordered = candidates.OrderBy(c => c.Rank).ThenByDescending(c => c.Share).ThenByDescending(c => c.Director)
            .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Null when no one qualifies, including when people is empty and no extra candidates
        // apply.
        if (ordered.Count == 0) return null;
        var best = ordered[0];
        // At most five alternatives follow the chosen candidate. Anyone below sixth place is not
        // offered.
        return new RepresentativeSuggestion(best.PersonId, best.Name, best.Basis,
            ordered.Skip(1).Take(5).Select(c => new RepresentativeOption(c.PersonId, c.Name, c.Basis)).ToList());
    }

    /// <summary>The coordinating party is a suggestion that needs checking only when it was taken up from a rule
    /// and no one has confirmed it.</summary>
    public static bool RepresentativeToCheck(WwftFile? f)
        => f is { RepresentativeAutoFilled: true, RepresentativeConfirmedAt: null } && !string.IsNullOrWhiteSpace(f.RepresentativeName);

    /// <summary>Applies a submitted coordinating party value to a file that's not yet submitted. Confirming only
    /// confirms the value submitted: if a rule suggestion is no longer what's in the field, it isn't confirmed
    /// by <paramref name="confirm"/>. The flag telling whether the value came from a rule goes by whether it's
    /// still that rule's person. Returns whether a name was confirmed.</summary>
    public static bool ApplyRepresentative(WwftFile file, string? name, bool confirm, RepresentativeSuggestion? suggestion,
        string byName, DateTimeOffset now, AuditLog audit)
    {
        // Blank or whitespace input is stored as null, so "" and "  " never count as a change
        // against an empty field.
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        // Only a real change resets confirmation and provenance. Resubmitting the same name keeps
        // an earlier confirmation and keeps the person id.
        if (!string.Equals(name, file.RepresentativeName, StringComparison.Ordinal))
        {
            file.RepresentativeName = name;
            file.RepresentativeConfirmedAt = null;
            file.RepresentativeConfirmedByName = null;
            // Compared ordinally after trimming. A suggestion retyped with different casing counts
            // as a manual entry: not auto-filled, no person id, and so never reported by
            // RepresentativeToCheck.
            var fromRule = name is not null && suggestion is not null && string.Equals(name, suggestion.Name, StringComparison.Ordinal);
            file.RepresentativeAutoFilled = fromRule;
            file.RepresentativePersonId = fromRule ? suggestion!.PersonId : null;
        }
        // A manually entered name never needs checking, so confirm has no effect on it and nothing
        // is logged.
        if (!confirm || !RepresentativeToCheck(file)) return false;
        file.RepresentativeConfirmedAt = now;
        file.RepresentativeConfirmedByName = byName;
        audit.Add("wwft.representative_confirmed", file.CustomerId, nameof(WwftFile), file.CustomerId.ToString(),
            new { file.RepresentativeName, file.RepresentativePersonId });
        return true;
    }

    /// <summary>The purpose is a suggestion that needs checking while it's unchanged from the proposal.</summary>
    public static bool PurposeToCheck(WwftFile? f)
        => f is { Purpose: not null, PurposeProposal: not null, PurposeConfirmedAt: null }
            && string.Equals(f.Purpose, f.PurposeProposal, StringComparison.Ordinal);

    /// <summary>Applies a submitted purpose value to a file that's not yet submitted. Confirming only confirms the
    /// value submitted: if a rule suggestion is no longer what's in the field, it isn't confirmed by
    /// <paramref name="accept"/>. Returns whether a purpose was confirmed.</summary>
    public static bool ApplyPurpose(WwftFile file, string? text, bool accept, string? proposal, string byName, DateTimeOffset now, AuditLog audit)
    {
        text = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        if (!string.Equals(text, file.Purpose, StringComparison.Ordinal))
        {
            file.Purpose = text;
            // Still a standing suggestion if it's still the current proposal: that's judged by the text, not who edited the field.
            if (text is not null && (string.Equals(text, proposal, StringComparison.Ordinal)
                || string.Equals(text, file.PurposeProposal, StringComparison.Ordinal)))
            {
                // Moving the proposal along with the text keeps PurposeToCheck true. An older
                // proposal the client still matches becomes the stored proposal, and any earlier
                // confirmation is dropped.
                file.PurposeProposal = text; // advances to the current proposal, still suggestion status
                file.PurposeConfirmedAt = null;
                file.PurposeConfirmedByName = null;
            }
            else
            {
                // Text that matches neither proposal is staff's own wording, so submitting it
                // counts as confirmed right away. Clearing the field to null clears the
                // confirmation too.
                file.PurposeConfirmedAt = text is null ? null : now;
                file.PurposeConfirmedByName = text is null ? null : byName;
            }
        }
        // Runs after the change above, so only the value now in the field can be confirmed. Edited
        // text was already confirmed there and returns false here, writing no audit entry.
        if (!accept || !PurposeToCheck(file)) return false;
        file.PurposeConfirmedAt = now;
        file.PurposeConfirmedByName = byName;
        audit.Add("wwft.purpose_confirmed", file.CustomerId, nameof(WwftFile), file.CustomerId.ToString(), new { Accepted = true });
        return true;
    }

    /// <summary>Takes the current proposal as the purpose, as a suggestion: the purpose becomes that value and its
    /// proposal. With other text already in it, only on <paramref name="replace"/>. Returns whether the proposal
    /// was taken.</summary>
    public static bool UseProposal(WwftFile file, string proposal, bool replace, string byName, DateTimeOffset now, AuditLog audit)
    {
        // Refuses only when all three hold: there is text, it is not a standing suggestion, and it
        // differs from the proposal. An empty purpose, an unconfirmed suggestion or identical text
        // is replaced without asking.
        if (file.Purpose is not null && !PurposeToCheck(file)
            && !string.Equals(file.Purpose, proposal, StringComparison.Ordinal) && !replace) return false;
        // Computed before the purpose is overwritten. Afterwards the purpose always equals the
        // proposal, so the audit entry could no longer tell whether differing, non-suggestion text
        // was replaced.
        var supersedesText = file.Purpose is not null && !PurposeToCheck(file)
            && !string.Equals(file.Purpose, proposal, StringComparison.Ordinal);
        file.Purpose = proposal;
        file.PurposeProposal = proposal;
        file.PurposeConfirmedAt = null;
        file.PurposeConfirmedByName = null;
        file.UpdatedAt = now;
        file.UpdatedByName = byName;
        audit.Add("wwft.purpose_proposed", file.CustomerId, nameof(WwftFile), file.CustomerId.ToString(),
            new { SupersedesText = supersedesText });
        return true;
    }

    /// <summary>The facts for the proposed purpose, from the portal: legal form, activity, country, and whether the
    /// client has VAT, employees or rented property, also judged by the recurring and recent document requests.</summary>
    public static async Task<PurposeFacts> PurposeFactsAsync(AppDbContext db, Guid customerId, DateTimeOffset now, CancellationToken ct = default)
    {
        // SingleAsync throws when the customer id does not exist.
        var customer = await db.Customers.AsNoTracking().Include(x => x.Profile).SingleAsync(x => x.Id == customerId, ct);
        var form = customer.Profile?.LegalForm ?? LegalForm.Unknown;
        var country = customer.Profile?.Country;
        // A private individual's country is the one from their person record.
        if (form == LegalForm.PrivateIndividual)
            country = await db.Persons.AsNoTracking().Where(p => p.ClientCustomerId == customerId).Select(p => p.Country).FirstOrDefaultAsync(ct) ?? country;

        // Recurring schedules that haven't ended, with the built-in key of their template.
        var schedules = await db.DocumentRequestSchedules.AsNoTracking()
            .Where(s => s.CustomerId == customerId && s.Status != ScheduleStatus.Stopped)
            .Select(s => new { s.Template.BuiltInKey, s.Frequency })
            .ToListAsync(ct);

        // Evidence of work: requests from a template in the last two years.
        var since = now.AddYears(-2);
        // All template batches are loaded, and the two-year cut is applied in memory on the next
        // line.
        var batches = await db.DocumentRequestBatches.AsNoTracking()
            .Where(b => b.CustomerId == customerId && b.TemplateId != null)
            .Select(b => new { b.TemplateId, b.CreatedAt }).ToListAsync(ct);
        // Only the last two years count as evidence of work. For example, with now at day X, a
        // batch from X minus 25 months is ignored.
        var templateIds = batches.Where(b => b.CreatedAt >= since).Select(b => b.TemplateId!.Value).Distinct().ToList();
        var builtinsForWork = await db.DocumentRequestTemplates.AsNoTracking()
            .Where(t => templateIds.Contains(t.Id) && t.BuiltInKey != null).Select(t => t.BuiltInKey!).ToListAsync(ct);
        var builtins = schedules.Where(s => s.BuiltInKey is not null).Select(s => s.BuiltInKey!)
            .Concat(builtinsForWork).ToHashSet(StringComparer.Ordinal);
        // The VAT cycle from the schedule; quarterly when only the template is known.
        var vatFrequency = schedules.Where(s => s.BuiltInKey == "vat-quarter")
            .Select(s => (ScheduleFrequency?)s.Frequency).FirstOrDefault()
            ?? (builtins.Contains("vat-quarter") ? (ScheduleFrequency?)ScheduleFrequency.Quarterly : null);

        // Rule flags use the normalised form from RuleForm. The returned Form and the
        // private-individual checks still use the raw form.
        var form2 = LegalForms.RuleForm(form);
        var enterprise = form2 is LegalForm.SoleProprietorship or LegalForm.GeneralPartnership or LegalForm.PrivateLimitedCompany
            or LegalForm.PublicLimitedCompany or LegalForm.LimitedPartnership or LegalForm.ProfessionalPartnership or LegalForm.Cooperative;
        var legalEntity = form2 is LegalForm.PrivateLimitedCompany or LegalForm.PublicLimitedCompany or LegalForm.Cooperative;
        var incomeTax = form2 is LegalForm.SoleProprietorship or LegalForm.PrivateIndividual
            or LegalForm.GeneralPartnership or LegalForm.LimitedPartnership or LegalForm.ProfessionalPartnership;
        // The legal name is used only for a non-private client, falling back to the display name.
        // A private client always gets the display name.
        var personallyOwned = form != LegalForm.PrivateIndividual
            ? customer.Profile?.LegalName ?? customer.DisplayName : customer.DisplayName;
        var activity = await ActivityAsync(db, customerId, ct);

        return new PurposeFacts(
            personallyOwned,
            form,
            customer.IsZzp,
            country,
            activity,
            form != LegalForm.PrivateIndividual,
            legalEntity,
            incomeTax || customer.IsZzp || builtins.Contains("ib-private"),
            (enterprise || customer.IsZzp || !string.IsNullOrEmpty(customer.Profile?.VatNumber) || vatFrequency.HasValue)
                && form != LegalForm.PrivateIndividual,
            vatFrequency,
            customer.IsEmployer || builtins.Contains("employer"),
            customer.IsLandlord || builtins.Contains("landlord"));
    }

    /// <summary>The description of the client's business activity, the main one first, if the SBI register had been read for the client.</summary>
    public static async Task<string?> ActivityAsync(AppDbContext db, Guid customerId, CancellationToken ct = default)
    {
        // The main activity comes first, then by position. Blank descriptions are skipped in the
        // query, and the result is trimmed afterwards.
        var desc = (await db.CompanySbiActivities.AsNoTracking()
            .Where(a => a.CustomerId == customerId && a.Description != null && a.Description != "")
            .OrderByDescending(a => a.IsMain).ThenBy(a => a.Position).Select(a => a.Description).Take(1).ToListAsync(ct))
            .FirstOrDefault()?.Trim();
        // The description is capped at 200 characters so the proposal sentence stays bounded.
        return string.IsNullOrEmpty(desc) ? null : desc.Length > 200 ? desc[..200] : desc;
    }

    /// <summary>The proposed purpose as plain text. One translation key per sentence pattern, not fragments strung
    /// together, since translation runs per full sentence.</summary>
    public static string ProposePurpose(PurposeFacts f, IStringLocalizer L)
    {
        // A private individual gets separate wording throughout, and never an activity clause.
        var individual = f.Form == LegalForm.PrivateIndividual;
        // One item per kind of work that applies.
        var works = new List<string>();
        if (f.CorporateTax) works.Add(L["the corporate income tax return"]);
        if (f.IncomeTax) works.Add(individual ? L["the income tax return"]
            : LegalFormRoles.IsPartnership(f.Form) ? L["the partners' income tax returns"] : L["the owner's income tax return"]);
        if (f.Vat) works.Add(f.VatFrequency switch
        {
            ScheduleFrequency.Monthly => L["the monthly VAT returns"],
            ScheduleFrequency.Quarterly => L["the quarterly VAT returns"],
            ScheduleFrequency.Yearly => L["the annual VAT return"],
            _ => L["the VAT returns"],
        });
        if (f.Payroll) works.Add(L["the payroll administration including the payroll tax returns"]);

        // The description that follows the client's name.
        var who = individual ? L[", a private client"]
            : f.Zzp && f.Form is LegalForm.SoleProprietorship or LegalForm.PrivateIndividual ? L[", a self-employed professional without staff (ZZP)"]
            : f.Form switch
            {
                LegalForm.SoleProprietorship => L[", a sole proprietorship"],
                LegalForm.GeneralPartnership => L[", a general partnership"],
                LegalForm.ProfessionalPartnership => L[", a professional partnership"],
                LegalForm.LimitedPartnership => L[", a limited partnership"],
                LegalForm.PrivateLimitedCompany => L[", a private limited company"],
                LegalForm.PublicLimitedCompany => L[", a public limited company"],
                LegalForm.Foundation => L[", a foundation"],
                LegalForm.Association => L[", an association"],
                LegalForm.HomeownersAssociation => L[", an owners' association"],
                LegalForm.Cooperative => L[", a cooperative"],
                LegalForm.StichtingAdministratiekantoor => L[", a trust office foundation (STAK)"],
                LegalForm.EuropeanCompany => L[", a European company (SE)"],
                LegalForm.EuropeanCooperative => L[", a European cooperative society (SCE)"],
                LegalForm.EESV => L[", a European economic interest grouping (EESV)"],
                LegalForm.Rederij => L[", a shipping partnership (rederij)"],
                LegalForm.Kerkgenootschap => L[", a church (kerkgenootschap)"],
                LegalForm.PublicLawEntity => L[", a public-law entity"],
                _ => "",
            };
        // It may be empty when the form has no description, which affects the activity lead-in
        // below.
        var sentence = who;
        if (!individual && !string.IsNullOrWhiteSpace(f.Activity))
        {
            // The activity is lower-cased for the sentence; an acronym stays as it is.
            var activity = LowerFirst(f.Activity.Trim().TrimEnd('.'));
            // Without a legal-form description the activity needs its own leading comma. Otherwise
            // it continues the description directly.
            sentence += sentence.Length == 0 ? L[", active in {0}", activity] : L[" active in {0}", activity];
        }
        // Any code other than NL, compared case-insensitively, adds a country clause. Blank or
        // missing country adds nothing.
        if (!string.IsNullOrWhiteSpace(f.Country) && !string.Equals(f.Country, "NL", StringComparison.OrdinalIgnoreCase))
        {
            // A client outside the Netherlands: the country name is translated on its own. A separate lead-in for a
            // private client, so that it gets no wording meant for a business.
            var country = L[Countries.Name(f.Country.Trim().ToUpperInvariant())].Value;
            sentence += individual ? L[", living in {0}", country] : L[", established in {0}", country];
        }

        var taking = new List<string>();
        if (individual)
        {
            // Without any work found, a private client gets the income tax return.
            taking.Add(L["Taking care of {0} for {1}{2}.",
                works.Count > 0 ? Join(works, L) : L["the income tax return"], f.Name, sentence]);
        }
        else
        {
            // A business always gets the annual accounts, even when no other work was found.
            taking.Add(works.Count > 0
                ? L["Compiling the annual accounts and taking care of {0} for {1}{2}.", Join(works, L), f.Name, sentence]
                : L["Compiling the annual accounts for {0}{1}.", f.Name, sentence]);
        }
        if (f.Rental) taking.Add(individual
            ? L["The client lets out property; the income tax return includes the let property (box 3)."]
            : L["The client also lets out real estate; the rental income and the property are part of the annual accounts."]);
        taking.Add(individual
            ? L["The relationship is lasting and consists of the yearly tax return; the client provides the documents through the client portal."]
            : L["The relationship is lasting and consists of periodic services; the client provides the records through the client portal."]);

        // Sentences are joined by single spaces, in a fixed order: work, rental, relationship.
        var text = string.Join(" ", taking);
        // Capped at 2000 characters. A cut can land mid-sentence.
        return text.Length > 2000 ? text[..2000] : text;
    }

    /// <summary>
    /// Three items give "a, b and c" through the localized "and" pattern. No comma appears before
    /// the last item.
    /// </summary>
    private static string Join(IReadOnlyList<string> items, IStringLocalizer L) => items.Count switch
    {
        0 => "", 1 => items[0],
        _ => L["{0} and {1}", string.Join(", ", items.Take(items.Count - 1)), items[^1]],
    };

    /// <summary>Lower-cases the first letter of a sentence start, but leaves an acronym standing: "ICT", not "iCT".</summary>
    private static string LowerFirst(string s) =>
        s.Length > 1 && char.IsUpper(s[0]) && !char.IsUpper(s[1]) ? char.ToLowerInvariant(s[0]) + s[1..] : s;
}

/// <summary>The facts the purpose proposal is based on: the client's legal form and field of work, and the
/// kinds of work found in the portal.</summary>
/// <param name="Name">The client's name in the proposal: the legal name for an entity, the client's name for a private individual.</param>
/// <param name="Business">Whether the client is not a private individual.</param>
/// <param name="Vat">VAT part of the engagement, whichever case applied.</param>
/// <param name="VatFrequency">The VAT cycle from the schedule, or quarterly when only the template is known.
/// <see langword="null"/> where there is no cycle.</param>
public record PurposeFacts(string Name, LegalForm Form, bool Zzp, string? Country, string? Activity,
    bool Business, bool CorporateTax, bool IncomeTax, bool Vat, ScheduleFrequency? VatFrequency, bool Payroll, bool Rental);
