/*
 * Builds mass mailings of document requests for a selection of customer companies. FindAsync
 * narrows the active customers the viewer may see by the selection's criteria. It flags which
 * companies already have a request for the period or a running schedule, and can add rows for
 * private individuals reached through a partner's company. It then attaches e-mail recipients to
 * every row. SendAsync and ScheduleAsync both rerun FindAsync, keep only the candidates whose Key
 * is in include, and either create requests under one new campaign record or add one schedule per
 * candidate. Both check restricted mode first and save once at the end.
 */
using System.Collections.Generic;
using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Mailings;
using CustomerPortal.Services.Persons;
using Microsoft.EntityFrameworkCore;
using RestrictedAction = CustomerPortal.Services.Licensing.RestrictedAction;

namespace CustomerPortal.Services.DocumentRequests;

public class RequestCampaigns
{
    /// <summary>
    /// Caps the company rows FindAsync reads from the database, before the in-memory OnlyApplicable
    /// filter, so fewer may remain. Via-partner rows are loaded without this cap and are added on
    /// top.
    /// </summary>
    public const int MaxCompanies = 1000;

    private readonly AppDbContext db;
    private readonly MailingAudience audience;
    private readonly DocumentRequestService requests;
    private readonly DocumentRequestEmails emails;
    private readonly LanguageSettings languages;
    private readonly AuditLog audit;
    private readonly TimeProvider clock;
    private readonly RestrictedMode restricted;

    public RequestCampaigns(AppDbContext db, MailingAudience audience, DocumentRequestService requests,
        DocumentRequestEmails emails, LanguageSettings languages, AuditLog audit, TimeProvider clock,
        RestrictedMode restricted) =>
        (this.db, this.audience, this.requests, this.emails, this.languages, this.audit, this.clock, this.restricted)
            = (db, audience, requests, emails, languages, audit, clock, restricted);

    /// <summary>
    /// De firma's waar een selectie op van toepassing is, rechtenbewust. Geldt het document voor particulieren,
    /// dan komen ook de ondernemers via hun firma in aanmerking (zie <see cref="ReachesViaPartner"/>).
    /// </summary>
    public async Task<List<CampaignCandidate>> FindAsync(DocumentRequestViewer viewer, RequestSelection selection,
        DocumentRequestTemplate template, string? periodKey, CancellationToken ct = default)
    {
        // A viewer who neither sees all customers nor has an account manager gets an empty list,
        // and so does any send or schedule built on it.
        if (viewer.SeesAll == false && viewer.AccountManagerId == null) return [];   // nog niet gekoppeld: niets

        IQueryable<Customer> files = requests.VisibleCustomers(viewer).AsNoTracking()
            .Where(c => c.Status == CustomerStatus.Active);
        if (selection.AccountManagerIds.Count > 0)
        {
            List<Guid> managers = [.. selection.AccountManagerIds];
            files = files.Where(c => managers.Contains(c.AccountManagerId));
        }
        // These flags combine with AND: selecting both Employer and Landlord keeps only customers
        // that are both.
        if (selection.Employer) files = files.Where(c => c.IsEmployer);
        if (selection.Landlord) files = files.Where(c => c.IsLandlord);
        if (selection.Zzp) files = files.Where(c => c.IsZzp);
        if (selection.GroupCustomerId is { } group)
        {
            List<Guid> members = (await audience.GroupMembersAsync(group, ct)).ToList();
            files = files.Where(c => members.Contains(c.Id));
        }

        // Captured before the legal-form filter, so the via-partner search also sees companies of
        // other forms. For example, with only PrivateIndividual selected, a partner's company of
        // another form can still carry the person's row.
        IQueryable<Customer> anyForm = files;
        if (selection.LegalForms.Count > 0)
        {
            List<LegalForm> forms = [.. selection.LegalForms];
            // Customers without a profile count as LegalForm.Unknown, so they pass only when
            // Unknown is among the selected forms.
            files = files.Where(c => forms.Contains(c.Profile == null ? LegalForm.Unknown : c.Profile.LegalForm));
        }

        // The database ordering only decides which rows fall inside the cap. The final order is
        // applied again at 96 with a current-culture, case-insensitive comparison.
        var rows = await files.OrderBy(c => c.DisplayName).Take(MaxCompanies)
            .Select(c => new
            {
                c.Id, c.DisplayName,
                Manager = c.AccountManager.DisplayName,
                Form = c.Profile == null ? LegalForm.Unknown : c.Profile.LegalForm,
                c.IsEmployer, c.IsLandlord, c.IsZzp
            })
            .ToListAsync(ct);

        // Runs in memory after the cap, so the result can hold fewer than MaxCompanies rows even
        // when more applicable customers exist beyond the first 1000 names.
        if (selection.OnlyApplicable)   // alleen passend bij het document
        {
            RequestClientTypes types = RequestTemplates.ClientTypes(template);
            rows = rows.Where(c => types.Matches(c.Form, c.IsEmployer, c.IsLandlord, c.IsZzp)).ToList();
        }

        List<Guid> ids = rows.Select(c => c.Id).ToList();

        // Counts only company-level requests (no PersonId), in batches for this template and
        // period, that have at least one non-cancelled request. Without a period key the set is
        // empty and no company is flagged as already requested.
        HashSet<Guid> requested = periodKey == null ? [] : (await db.DocumentRequestBatches.AsNoTracking()
            .Where(b => ids.Contains(b.CustomerId) && b.TemplateId == (Guid?)template.Id && b.PeriodKey == periodKey
                     && db.DocumentRequests.Any(r => r.BatchId == b.Id && r.Status != DocumentRequestStatus.Cancelled && r.PersonId == null))
            .Select(b => b.CustomerId)
            .ToListAsync(ct))
            .ToHashSet();

        // Unlike the request check, this ignores the period: any company-level schedule for the
        // template that is not Stopped counts.
        HashSet<Guid> scheduled = (await db.DocumentRequestSchedules.AsNoTracking()
            .Where(s => ids.Contains(s.CustomerId) && s.TemplateId == template.Id && s.Status != ScheduleStatus.Stopped
                     && s.PersonId == null)
            .Select(s => s.CustomerId)
            .ToListAsync(ct)).ToHashSet();

        // Contacts starts at 0 and the last three fields at null. The company rows carry no
        // person, and recipients are filled in at 109.
        List<CampaignCandidate> companies = [.. rows.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new CampaignCandidate(c.Id, c.DisplayName, c.Manager, c.Form,
                0, requested.Contains(c.Id), scheduled.Contains(c.Id), null, null, null))];

        // Alleen een eenmanszaak heeft een ondernemer: voor die soort documenten komen eveneens de ondernemers via hun firma in aanmerking.
        if (ReachesViaPartner(selection, template))
            companies.AddRange(await ViaPartnerCandidatesAsync(anyForm, template, periodKey, ct));

        // Looked up by (CustomerId, PersonId). The indexer at 108 needs an entry for every pair
        // passed in, or the dictionary lookup throws.
        Dictionary<(Guid, Guid?), List<RequestRecipient>> recipients = await emails.RecipientsAsync(
            companies.Select(c => (c.CustomerId, c.PersonId)), ct);
        return [.. companies.Select(c =>
        {
            List<string> to = recipients[(c.CustomerId, c.PersonId)].Select(r => r.Email).ToList();
            return c with { Contacts = to.Count, To = to };
        })];
    }

    /// <summary>Het type document <em>eenmanszaakverdrag</em>: de ondernemer is een particulier, te vinden via zijn firma.</summary>
    public static bool ReachesViaPartner(RequestSelection selection, DocumentRequestTemplate template)
    {
        // && binds tighter than ||. With OnlyApplicable off and no legal forms selected, the
        // result is false. With OnlyApplicable on and no forms selected, it is true only if the
        // template's own legal forms list PrivateIndividual. Selecting PrivateIndividual
        // explicitly is enough once the applicability check passes.
        RequestClientTypes types = RequestTemplates.ClientTypes(template);
        // The template must accept a private individual who is not an employer, landlord or zzp.
        if (selection.OnlyApplicable && !types.Matches(LegalForm.PrivateIndividual, employer: false, landlord: false, zzp: false))
            return false;   // het document geldt niet voor particulieren
        return selection.LegalForms.Contains(LegalForm.PrivateIndividual)
            || selection.LegalForms.Count == 0 && selection.OnlyApplicable
                && types.LegalForms.Contains(LegalForm.PrivateIndividual);
    }

    /// <summary>
    /// Mailing naar de ondernemer via zijn firma: een regel per particulier die via een partner bediend wordt.
    /// De firma is die van de partner zelf als die in de selectie valt, anders de eerste firma waar de partner ondernemer is.
    /// </summary>
    private async Task<List<CampaignCandidate>> ViaPartnerCandidatesAsync(IQueryable<Customer> files,
        DocumentRequestTemplate template, string? periodKey, CancellationToken ct)
    {
        // One date serves both the role end-date check and ServedThroughAsync, so both judge the
        // same day.
        DateOnly today = requests.Today();

        var rows = await files
            .Select(c => new { c.Id, c.DisplayName, Manager = c.AccountManager.DisplayName, Form = c.Profile == null ? LegalForm.Unknown : c.Profile.LegalForm })
            .ToListAsync(ct);
        // Used to keep the chosen company inside the selection and to supply its name and account
        // manager for the row.
        var byId = rows.ToDictionary(c => c.Id);
        List<Guid> ids = rows.Select(c => c.Id).ToList();

        // A role counts while it has no end date or ends today or later. The entrepreneur test on
        // the role runs after the rows are loaded.
        var roles = (await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => ids.Contains(r.CustomerId) && (r.EndDate == null || r.EndDate >= today))
            .Select(r => new { r.PersonId, r.CustomerId, r.Role })
            .ToListAsync(ct))
            .Where(r => Entrepreneurs.IsEntrepreneurRole(r.Role))
            .ToList();

        // People whose own client file is one of the selected companies are passed on as well,
        // next to the role holders.
        List<Guid> clientPersonIds = await db.Persons.AsNoTracking()
            .Where(p => p.ClientCustomerId != null && ids.Contains(p.ClientCustomerId.Value))
            .Select(p => p.Id)
            .ToListAsync(ct);

        Dictionary<Guid, Entrepreneurs.ViaPartner> viaPartner = await Entrepreneurs.ServedThroughAsync(db,
            roles.Select(o => o.PersonId).Concat(clientPersonIds), today, ct);
        // When nobody is served through a partner, no further queries run.
        if (viaPartner.Count == 0) return [];

        List<Guid> personIds = viaPartner.Keys.ToList();
        // Keeps only living persons who have no client file of their own. A person with their own
        // file is reached through that file instead.
        var persons = await db.Persons.AsNoTracking()
            .Where(p => personIds.Contains(p.Id) && p.ClientCustomerId == null && p.DateOfDeath == null)
            .Select(p => new { p.Id, p.DisplayName })
            .ToListAsync(ct);

        List<Guid> partnerIds = viaPartner.Values.Select(v => v.Partner.Id).Distinct().ToList();
        // Maps each partner that has a client file to that file's customer id.
        Dictionary<Guid, Guid> partnerFiles = await db.Persons.AsNoTracking()
            .Where(p => partnerIds.Contains(p.Id) && p.ClientCustomerId != null)
            .ToDictionaryAsync(p => p.Id, p => p.ClientCustomerId!.Value, ct);

        List<(Guid PersonId, string DisplayName, Guid CustomerId)> candidates = [];
        foreach (var person in persons)
        {
            Guid partner = viaPartner[person.Id].Partner.Id;
            // The partner's own file wins if it is in the selection. Otherwise the partner's role
            // companies in the selection are sorted by name, case-insensitive, and the first is
            // used: roles in "Bakker" and "alfa" give "alfa". With neither, the person gets no
            // row.
            Guid? customerId =
                partnerFiles.TryGetValue(partner, out Guid own) && byId.ContainsKey(own)
                    ? own
                    : roles.Where(o => o.PersonId == partner && byId.ContainsKey(o.CustomerId))
                        .Select(o => byId[o.CustomerId])
                        .OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault()?.Id;
            if (customerId is { } id)
                candidates.Add((person.Id, person.DisplayName, id));
        }
        List<Guid> candidateIds = candidates.Select(c => c.PersonId).ToList();

        // Keyed by person and company together, so the same person requested through another
        // company does not count. With no period key the set is empty.
        HashSet<(Guid PersonId, Guid CustomerId)> alreadyRequested = periodKey == null ? [] : (await db.DocumentRequests.AsNoTracking()
            .Where(r => r.PersonId != null && candidateIds.Contains(r.PersonId.Value)
                     && r.Status != DocumentRequestStatus.Cancelled
                     && db.DocumentRequestBatches.Any(b => b.Id == r.BatchId && b.TemplateId == (Guid?)template.Id && b.PeriodKey == periodKey))
            .Select(r => new { PersonId = r.PersonId!.Value, r.CustomerId })
            .Distinct()
            .ToListAsync(ct))
            .Select(r => (r.PersonId, r.CustomerId))
            .ToHashSet();

        // As with companies, any schedule for the template that is not Stopped counts, whatever
        // the period.
        HashSet<(Guid PersonId, Guid CustomerId)> scheduled = (await db.DocumentRequestSchedules.AsNoTracking()
            .Where(s => s.PersonId != null && candidateIds.Contains(s.PersonId.Value)
                     && s.TemplateId == template.Id && s.Status != ScheduleStatus.Stopped)
            .Select(s => new { PersonId = s.PersonId!.Value, s.CustomerId })
            .ToListAsync(ct))
            .Select(r => (r.PersonId, r.CustomerId))
            .ToHashSet();

        return [.. candidates.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(c =>
            {
                var file = byId[c.CustomerId];
                // The row carries the company's id, name and manager, with
                // LegalForm.PrivateIndividual and the person's id and name, so the request goes to
                // the person through that company.
                return new CampaignCandidate(c.CustomerId, file.DisplayName, file.Manager, LegalForm.PrivateIndividual,
                    0, alreadyRequested.Contains((c.PersonId, c.CustomerId)),
                    scheduled.Contains((c.PersonId, c.CustomerId)), c.PersonId, c.DisplayName, null);
            })];
    }

    /// <summary>
    /// Een mailing klaarzetten voor een groep firma's: wie het document voor dezelfde periode al kreeg, wordt overgeslagen,
    /// en zonder e-mailadres wordt niet gemaild. De campagne krijgt een eigen nummer.
    /// </summary>
    public async Task<CampaignResult> SendAsync(DocumentRequestViewer viewer, DocumentRequestTemplate template, RequestPeriod? period,
        DateOnly? dueDate, RequestSelection selection, IReadOnlySet<Guid> include, bool sendEmail, string baseUrl,
        Guid? byUserId, string? byName, CancellationToken ct = default)
    {
        // Checked before any lookup, so a refusal leaves nothing added to the context.
        await this.restricted.EnsureAllowedAsync(RestrictedAction.NewDocumentRequest, ct);

        // Candidates are recomputed rather than taken from the screen. include filters them by
        // Key, so rows that have since dropped out of the selection are not sent.
        List<CampaignCandidate> candidates = (await FindAsync(viewer, selection, template, period?.Key, ct)).Where(c => include.Contains(c.Key)).ToList();
        // With nothing to send, no campaign is created and nothing is saved.
        if (candidates.Count == 0) return new CampaignResult(null, 0, 0, 0);

        DateOnly today = requests.Today();
        DateTimeOffset now = clock.GetUtcNow();
        // The name is built with a null language, while each request's title at 255 uses the
        // recipient's language.
        DocumentRequestCampaign campaign = new()
        {
            Id = Guid.NewGuid(),
            Name = RequestTemplates.RequestTitle(template, period, language: null, today),
            TemplateId = template.Id,
            TemplateName = template.Name, PeriodKey = period?.Key,
            DueDate = dueDate,
            SelectionJson = selection.ToJson(),
            ScopeAccountManagerId = viewer.SeesAll ? null : viewer.AccountManagerId,
            CreatedAt = now, CreatedByUserId = byUserId, CreatedByName = byName
        };
        db.DocumentRequestCampaigns.Add(campaign);

        List<RequestTemplateItem> items = RequestTemplates.Items(template);
        // Companies no longer found here are skipped in the loop below.
        Dictionary<Guid, Customer> customers = await db.Customers.AsNoTracking()
            .Where(c => candidates.Select(x => x.CustomerId).Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, ct);

        List<string> created = [], skipped = [], noAddress = [];
        foreach (CampaignCandidate candidate in candidates)
        {
            string name = candidate.PersonName != null ? $"{candidate.PersonName} ({candidate.Name})" : candidate.Name;
            // Reads as AlreadyRequested OR (period given AND request now exists) OR company
            // missing. The ExistsAsync call catches requests created after FindAsync built its
            // flags.
            if (candidate.AlreadyRequested || period != null
                && await this.requests.ExistsAsync(candidate.CustomerId, template.Id, period.Value.Key, candidate.PersonId, ct)
                || !customers.TryGetValue(candidate.CustomerId, out Customer? customer))
            { skipped.Add(name); continue; }   // opgevuld sinds de lijst in beeld kwam

            // The address check applies only when mailing. These rows are counted apart from
            // skipped and are not stored on the campaign.
            if (sendEmail && !candidate.HasAddress) { noAddress.Add(name); continue; }   // geen mail zonder adres: overslaan

            // Each request's items and title are filled in the language chosen for its own
            // recipient, person or company.
            string language = await this.LanguageAsync(customer, candidate.PersonId, ct);   // de taakomschrijving in de taal van de ontvanger
            await this.requests.CreateRequestAsync(customer, RequestTemplates.Fill(items, period, language, today),
                dueDate, sendEmail, baseUrl, byUserId, byName, new DocumentRequestOrigin(RequestTemplates.RequestTitle(template, period, language, today),
                    template.Id, period, campaign.Id,PersonId:candidate.PersonId), ct);
            created.Add(name);
        }

        // Only created and skipped counts go on the campaign; the no-address names appear in the
        // audit entries alone.
        campaign.CreatedCount = created.Count;
        campaign.SkippedCount = skipped.Count;
        audit.Add("docrequest.campaign_sent", null, nameof(DocumentRequestCampaign), campaign.Id.ToString(),
            new { campaign.Name, template = template.Name, campaign.PeriodKey, dueDate = dueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), created, skipped, noAddress },
            byUserId, byName);
        // A second audit entry records refused mails, written only when at least one company had
        // no address.
        if (noAddress.Count > 0)
            audit.Add("docrequest.mail_refused", null, nameof(DocumentRequestCampaign), campaign.Id.ToString(),
                new { reason = "no_address", campaign.Name, companies = noAddress }, byUserId, byName);
        // The campaign and both audit entries go out in this single save.
        await db.SaveChangesAsync(ct);
        return new CampaignResult(campaign, created.Count, skipped.Count, noAddress.Count);
    }

    /// <summary>
    /// De repeterende versie: niet nu opstellen en mailen, maar per firma een schema inplannen,
    /// zodat elke firma los aan of uit kan.
    /// </summary>
    public async Task<CampaignResult> ScheduleAsync(DocumentRequestViewer viewer, DocumentRequestTemplate template,
        ScheduleSettings settings, RequestSelection selection, IReadOnlySet<Guid> include, string baseUrl,
        Guid? byUserId, string? byName, CancellationToken ct = default)
    {
        await this.restricted.EnsureAllowedAsync(RestrictedAction.NewDocumentRequest, ct);

        // No period key is passed, so AlreadyRequested is always false here; only HasSchedule can
        // cause a skip.
        List<CampaignCandidate> candidates = (await FindAsync(viewer, selection, template, null, ct)).Where(c => include.Contains(c.Key)).ToList();

        int created = 0, skipped = 0;
        foreach (CampaignCandidate candidate in candidates)
        {
            if (candidate.HasSchedule) { skipped++; continue; }   // staat er al: niet dubbel inplannen
            // Each candidate gets its own schedule under its company and, for via-partner rows,
            // its person. No campaign record is made for schedules.
            RequestScheduler.Add(db, audit, clock, candidate.CustomerId, template, settings, baseUrl, byUserId, byName, requests.Today(),candidate.PersonId);
            created++;
        }

        await db.SaveChangesAsync(ct);
        return new CampaignResult(null, created, skipped, 0);
    }

    /// <summary>
    /// De taal van de natuurlijke persoon, als hij opgegeven is: die staat los van de bedrijfstaal, want achter een
    /// eigenaar van een meertalige firma zit lang niet altijd dezelfde taal. Anders de taal van het bedrijf.
    /// </summary>
    public async Task<string> LanguageAsync(Customer customer, Guid? personId, CancellationToken ct = default)
    {
        // Null when no person is given, the person is not found, or no preference is stored.
        // ForAsync gets the person's choice first and the company's second.
        string? person = personId == null ? null : await db.Persons.AsNoTracking()
            .Where(p => p.Id == personId)
            .Select(p => p.PreferredLanguage)
            .SingleOrDefaultAsync(ct);
        return await languages.ForAsync(ct, person, customer.PreferredLanguage);
    }
}
