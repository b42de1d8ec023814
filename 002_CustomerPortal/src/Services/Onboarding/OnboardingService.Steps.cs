/*
 * Runs the steps of a client onboarding. It works out which board and shareholder details are
 * known, waiting or missing, and lists the persons and companies already linked to the customer.
 * It also saves wizard answers, keeps one document request batch in line with the documents the
 * onboarding asks for, attaches uploads to those requests, and moves the onboarding through
 * submit, reopen and close. Each method that changes state edits the ClientOnboarding it is given,
 * adds an audit entry and then calls SaveChangesAsync, so the entity must be tracked by the same
 * db context. SubmitAsync and MissingAsync both take the open items from ChecklistAsync, keeping
 * only those marked Missing.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.SelfService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Onboarding;

public partial class OnboardingService
{
    /// <summary>
    /// Gives the line shown for a requirement code; any other code, null included, yields null, and
    /// BoardNeedsAsync skips those requirements.
    /// </summary>
    public static string BoardText(string? code) => code switch
    {
        "sole.owner" => "The owner",
        "partnership.partners" => "The partners (at least two)",
        "cv.managing" => "The managing partner",
        "cv.limited" => "The limited partner",
        "capital.shareholder" => "The shareholders",
        "capital.director" => "The directors (bestuurders)",
        "foundation.board" or "association.board" => "The board (bestuur)",
        "percent.missing" => "The share of each shareholder",
        _ => null
    };

    /// <summary>
    /// A need is Known when no current structure issue has its code. It is Waiting when an issue
    /// exists but a pending person sheet or an unsubmitted wizard answer already proposes one of
    /// its roles, or, for capital.shareholder in a private limited company, a holding is known.
    /// Otherwise it is Missing.
    /// </summary>
    public async Task<List<BoardNeed>> BoardNeedsAsync(ClientOnboarding o, LegalForm form, CancellationToken ct = default)
    {
        var issues = await structure.IssuesAsync(o.CustomerId, form, ct);
        // SingleAsync throws when no customer row matches, so the onboarding's customer must
        // exist.
        var kind = await db.Customers.AsNoTracking().Where(c => c.Id == o.CustomerId)
            .Select(c => c.StructureKind).SingleAsync(ct);
        // Pending proposals are grouped by new person key and only company-person groups are kept,
        // so each group stands for one proposed person sheet.
        var waiting = (await db.PersonProposals.AsNoTracking()
            .Where(p => p.CustomerId == o.CustomerId && p.NewPersonKey != null &&
                        p.Status == ProposalStatus.Pending).ToListAsync(ct))
            .GroupBy(p => p.NewPersonKey).Where(PersonProposals.IsCompanyPerson).ToList();
        // De rol die dit persoonsblad voorstelt, mag geen nieuwe aanvulling opvoeren.
        var proposedRoles = waiting.SelectMany(g => PersonProposals.ParseRoles(
            g.First(p => p.Field == "CompanyRoles").NewValue))
            .Select(r => LegalFormRoles.Normalize(r, form).Role).ToHashSet();
        // De rollen die het bestuurderspersoonsblad zelf opvoert, hetzelfde afvangen (een
        // commissaris omschakelen naar directeur). Het blad is weggelaten zolang de wizard open
        // is; dan de antwoorden erbij tellen.
        if (o.SubmittedAt is null)
        {
            // Own roles and every board entry's roles are joined into one comma list so ParseRoles
            // reads them the same way as a proposal value.
            var answered = OnboardingAnswers.Parse(o.AnswersJson);
            proposedRoles.UnionWith(PersonProposals.ParseRoles(string.Join(",",
                answered.SelfRoles.Concat(answered.Board.SelectMany(b => b.Roles))))
                .Select(r => LegalFormRoles.Normalize(r, form).Role));
        }
        // The holding lookup only runs for a private limited company; for other forms the && skips
        // the query.
        var capitalKnown = form == LegalForm.PrivateLimitedCompany && await HasHoldingAsync(o, ct);
        var result = new List<BoardNeed>();
        // Only requirements of severity Missing become board needs.
        foreach (var need in LegalStructureRules.Requirements(form, kind).Where(n => n.Severity == IssueSeverity.Missing))
        {
            var line = BoardText(need.Code);
            if (line is null) continue;
            // Example: an issue "capital.director" plus a pending sheet proposing a role that
            // normalizes to one of its roles gives Waiting; the same issue with no such proposal
            // gives Missing.
            var state = issues.Any(i => i.Code == need.Code)
                ? need.Roles.Any(proposedRoles.Contains) || (need.Code == "capital.shareholder" && capitalKnown)
                    ? ChecklistState.Waiting : ChecklistState.Missing
                : ChecklistState.Known;
            result.Add(new BoardNeed(need.Code, line, need.Roles, state));
        }
        // Added after the requirement loop; it is Waiting as soon as any pending person sheet
        // carries a CompanyShare field.
        if (issues.Any(i => i.Code == "percent.missing"))
            result.Add(new BoardNeed("percent.missing", BoardText("percent.missing")!,
                [CompanyRole.Shareholder],
                waiting.Any(g => g.Any(p => p.Field == "CompanyShare")) ? ChecklistState.Waiting : ChecklistState.Missing));
        return result;
    }

    /// <summary>
    /// Reads the structure graph for this one customer and turns every edge that points at the
    /// company node into a member, except certificate holders. Persons keep their id; companies get
    /// a null id and IsCompany set. Companies sort first, then all members by name,
    /// case-insensitive in the current culture.
    /// </summary>
    public async Task<List<BoardMember>> BoardKnownAsync(Guid customerId, CancellationToken ct = default)
    {
        var graph = await structure.GraphAsync([customerId], null, ct);
        var key = StructureKeys.Company(customerId);
        // Edges whose source node is not in the graph are dropped here, so the Find inside Select
        // returns a node.
        return graph.Edges.Where(e => e.To == key && graph.Find(e.From) is not null
                      && e.Role != CompanyRole.CertificateHolder)
            .Select(e =>
            {
                var node = graph.Find(e.From)!;
                return new BoardMember(node.IsPerson ? node.Id : null, node.Name, e.Role, e.Percent, !node.IsPerson);
            })
            .OrderBy(m => m.IsCompany ? 0 : 1).ThenBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// LastStep only grows: saving step 2 after step 4 leaves 4. Only Invited or Open move to
    /// InProgress; a Submitted onboarding keeps its status.
    /// </summary>
    public async Task SaveStepAsync(ClientOnboarding o, int step, OnboardingAnswers answers,
        string? actorName, IEnumerable<string> fields, CancellationToken ct = default)
    {
        var json = answers.ToJson();
        // The length check comes before any change to o, so rejected answers leave the entity as
        // it was.
        if (json.Length > 20_000) throw new InvalidOperationException("The answers are too long.");
        o.AnswersJson = json;
        o.LastStep = Math.Max(o.LastStep, step);
        if (o.Status is OnboardingStatus.Invited or OnboardingStatus.Open)
            o.Status = OnboardingStatus.InProgress;
        o.UpdatedAt = clock.GetUtcNow();
        // Field names are deduplicated for the audit, so ["name","name","kvk"] is logged as
        // ["name","kvk"].
        audit.Add(StepSaved, o.CustomerId, nameof(ClientOnboarding), o.Id.ToString(),
            new { step, fields = fields.Distinct().ToList() }, actor: actorName);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Eerste invulling, daarna alleen aanvullen: een verzoek dat al bestaat, krijgt geen nieuwe
    /// tekst als de tekst hier anders is geworden; de klant heeft die misschien al gezien.
    /// </summary>
    public async Task EnsureDocumentsAsync(ClientOnboarding o, Customer customer, string? baseUrl,
        string? byName, CancellationToken ct = default)
    {
        var docs = await DocumentsAsync(o, ct);
        // With no documents to ask for, nothing is created and any existing batch is left alone.
        if (docs.Count == 0) return;
        baseUrl ??= o.BaseUrl;
        // A new batch is made when there is no batch id or the stored id matches no batch of this
        // customer. The method then returns, since that batch already holds every current
        // document.
        if (o.DocumentBatchId is not Guid batchId
            || !await db.DocumentRequestBatches.AnyAsync(b => b.Id == batchId && b.CustomerId == customer.Id, ct))
        {
            var batch = (await requests.CreateRequestAsync(customer, docs.Select(d =>
                            new DocumentRequestItem(d.Title, d.Description, d.Section, d.Key))
                        .ToList(), baseUrl: baseUrl, createdByName: byName,
                    origin: new DocumentRequestOrigin("Nieuwe klant: documenten"), ct: ct)).Batch;
            o.DocumentBatchId = batch.Id;
            await db.SaveChangesAsync(ct);
            return;
        }
        var existing = await db.DocumentRequests.Where(r => r.BatchId == batchId).ToListAsync(ct);
        var keys = docs.Select(d => d.Key).ToHashSet();
        // Only Open requests whose key has left the document list are cancelled; requests in other
        // statuses are kept.
        foreach (var r in existing.Where(r => r.Status == DocumentRequestStatus.Open && !keys.Contains(r.ItemKey ?? "")))
            requests.Cancel(r);
        var now = clock.GetUtcNow();
        // New requests go after the highest SortOrder, so existing orders 0 to 3 give 4, 5 and so
        // on.
        var nextOrder = existing.Count == 0 ? 0 : existing.Max(r => r.SortOrder) + 1;
        foreach (var d in docs)
        {
            var sameKey = existing.FirstOrDefault(r => r.ItemKey == d.Key);
            // A cancelled request with the same key is reopened instead of duplicated; one in any
            // other status is left as is.
            if (sameKey is { Status: DocumentRequestStatus.Cancelled }) requests.Reopen(sameKey);
            else if (sameKey is null)
            {
                var req = new DocumentRequest
                {
                    Id = Guid.NewGuid(), CustomerId = customer.Id, BatchId = batchId,
                    Title = d.Title, Description = d.Description, Section = d.Section, ItemKey = d.Key,
                    SortOrder = nextOrder++, Status = DocumentRequestStatus.Open,
                    CreatedAt = now, CreatedByName = byName, BaseUrl = baseUrl
                };
                db.DocumentRequests.Add(req);
                audit.Add("docrequest.created", customer.Id, nameof(DocumentRequest), req.Id.ToString(),
                    new { req.Title, req.Section, req.ItemKey, batch = batchId, origin = "Nieuwe klant: documenten" });
            }
        }
        // Saved first so CheckCompleteAsync sees the new, cancelled and reopened requests, then
        // saved again to store what it changed.
        await db.SaveChangesAsync(ct);
        await requests.CheckCompleteAsync(batchId, ct);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Bestand koppelen aan het document van de rij.</summary>
    public async Task<string?> NameDocumentAsync(ClientOnboarding o, Guid customerId, Guid uploadId,
        Guid requestId, string? byName, CancellationToken ct = default)
    {
        // The upload and the request are both looked up for the given customer, and the request
        // must belong to this onboarding's batch.
        var upload = await db.Uploads.SingleOrDefaultAsync(u => u.Id == uploadId && u.CustomerId == customerId, ct);
        var target = await db.DocumentRequests.SingleOrDefaultAsync(
            r => r.Id == requestId && r.CustomerId == customerId && r.BatchId == o.DocumentBatchId, ct);
        // All three mismatches return the same localized message; null from this method means the
        // file was attached.
        if (upload is null || target is null || o.CustomerId != customerId)
            return L["This file or document is not part of your onboarding."];
        var error = await requests.AssignFileAsync(upload, target, byName, ct);
        // The error text from AssignFileAsync serves as the localization key.
        if (error is not null) return L[error].Value;
        audit.Add(DocumentNamed, customerId, nameof(Upload), upload.Id.ToString(),
            new { file = upload.FileName, document = target.Title }, actor: byName);
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>Sluiten kan ondanks de openstaande punten - dan blijven die open bij het bedrijf</summary>
    public async Task<List<string>> SubmitAsync(ClientOnboarding o, Customer customer,
        ProposalActor actor, CancellationToken ct = default)
    {
        // Missing items do not block submission; their count goes into SubmitWithOpenItems and the
        // audit entry.
        var missing = (await ChecklistAsync(o, ct)).Where(i => i.State == ChecklistState.Missing).ToList();
        o.SubmitWithOpenItems = missing.Count > 0;
        o.Status = OnboardingStatus.Submitted;
        o.SubmittedAt = clock.GetUtcNow();
        o.UpdatedAt = o.SubmittedAt.Value;
        audit.Add(CompletedEvent, o.CustomerId, nameof(ClientOnboarding), o.Id.ToString(),
            new { missingBasics = missing.Count }, actor: actor.Name);
        await db.SaveChangesAsync(ct);
        // Returns the addresses to notify: person emails trimmed and lower-cased, plus active
        // contact users, sorted and then deduplicated.
        var recipients = (await db.Persons.AsNoTracking()
            .Where(p => p.ClientCustomerId == o.CustomerId && p.Email != null)
            .Select(p => p.Email!).ToListAsync(ct))
            .Select(e => e.Trim().ToLowerInvariant()).ToList();
        // Only the company's active contact users are added; user emails are not normalized like
        // person emails.
        recipients = recipients.Concat(await db.ContactUsers(o.CustomerId, Today()).AsNoTracking()
            .Where(u => u.IsActive && u.Email != null)
            .Select(u => u.Email!).ToListAsync(ct)).ToList();
        return recipients.OrderBy(e => e).Distinct().ToList();
    }

    /// <summary>Het heropenen van wat wel is afgerond, komt op de klantregel</summary>
    public async Task ReopenAsync(ClientOnboarding o, string? actorName, CancellationToken ct = default)
    {
        // Only a submitted onboarding is reopened; any other status returns without saving or
        // auditing.
        if (o.Status != OnboardingStatus.Submitted) return;
        o.Status = OnboardingStatus.InProgress;
        o.UpdatedAt = clock.GetUtcNow();
        audit.Add(ReopenedEvent, o.CustomerId, nameof(ClientOnboarding), o.Id.ToString(), null,
            actor: actorName);
        await db.SaveChangesAsync(ct);
    }

    public async Task CloseAsync(ClientOnboarding o, bool completed, string? byName, CancellationToken ct = default)
    {
        // Inactive onboardings are left untouched.
        if (!o.IsActive) return;
        o.Status = completed ? OnboardingStatus.Completed : OnboardingStatus.Cancelled;
        o.CompletedAt = clock.GetUtcNow();
        o.UpdatedAt = o.CompletedAt.Value;
        // Cancelling revokes the linked invitation when there is one; completing keeps it.
        if (!completed && o.InvitationId is { } iid) await invitations.RevokeAsync(iid, ct);
        // Completion logs CompletedEvent, the same event SubmitAsync uses.
        audit.Add(completed ? CompletedEvent : CancelledEvent, o.CustomerId, nameof(ClientOnboarding), o.Id.ToString(),
            null, actor: byName);
        await db.SaveChangesAsync(ct);
    }

    public async Task<List<(string Major, string Minor)>> MissingAsync(ClientOnboarding o, CancellationToken ct = default)
    {
        // Wwft items come first under one shared heading, the rest under their own group, each
        // part in checklist order.
        var missing = (await ChecklistAsync(o, ct)).Where(i => i.State == ChecklistState.Missing).ToList();
        // Het wettelijk verplichte blad voorop.
        var wwft = L["First, for the Wwft (required by law)"].Value;
        return missing.Where(i => ForWwft(i.Key)).Select(i => (wwft, i.Text))
            .Concat(missing.Where(i => !ForWwft(i.Key)).Select(i => (i.Group, i.Text))).ToList();
    }
}
