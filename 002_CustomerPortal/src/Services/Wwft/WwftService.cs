using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The client due-diligence file: who may see it, loading and scoring it in one pass
/// (<see cref="BuildViewAsync"/>), the file and person-check rows, the risk choice, hit reviews
/// and completing a review.
/// </summary>
public class WwftService(AppDbContext db, StaffScopes scopes, WwftSettingsStore settings, AuditLog audit, TimeProvider clock)
{
    /// <summary>How review reasons, baselines and snapshots are written: camel case, enums by name.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The local calendar day.</summary>
    public static DateOnly Today(TimeProvider clock) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(clock.GetUtcNow(), TimeZoneInfo.Local).DateTime);

    public DateOnly Today() => Today(clock);

    public async Task<WwftViewer> ViewerAsync(ClaimsPrincipal user, CancellationToken ct = default)
    {
        var scope = await scopes.ForAsync(user, ct);
        return new WwftViewer(scope.SeesAll, scope.AccountManagerId);
    }

    /// <summary>The customers whose file the viewer may manage (<see cref="WwftViewer.MayManage"/>).</summary>
    public IQueryable<Customer> Visible(WwftViewer viewer) => viewer.SeesAll
        ? db.Customers
        : db.Customers.Where(c => viewer.AccountManagerId != null && c.AccountManagerId == viewer.AccountManagerId);

    public async Task<ComplianceRegime> RegimeAsync(CancellationToken ct = default)
        => (await settings.GetAsync(ct)).Regime(Today());

    /// <summary>The PEP status the form's switch and kind stand for.</summary>
    public static WwftPepStatus PepFromSwitch(bool isPep, WwftPepStatus kind) =>
        !isPep ? WwftPepStatus.NotPep
        : kind == WwftPepStatus.FamilyOrAssociate ? WwftPepStatus.FamilyOrAssociate : WwftPepStatus.Pep;

    /// <summary>Two-letter country codes, comma-separated, or null when none is left.</summary>
    public static string? CleanNationalities(string? value)
    {
        var codes = WwftSettings.Parse(value);
        return codes.Count == 0 ? null : string.Join(",", codes);
    }

    /// <summary>
    /// The company and every company above it (parent and company holders), each with its people's
    /// current roles, keyed by company id.
    /// </summary>
    public async Task<Dictionary<Guid, UboCompany>> UboCompaniesAsync(Guid customerId, CancellationToken ct = default)
    {
        var today = Today();
        var result = new Dictionary<Guid, UboCompany>();
        var next = new List<Guid> { customerId };
        for (var depth = 0; next.Count > 0 && depth <= UboFinder.MaxDepth; depth++)
        {
            var ids = next.Where(id => !result.ContainsKey(id)).Distinct().ToList();
            if (ids.Count == 0) break;
            var companies = await db.Customers.AsNoTracking().Where(c => ids.Contains(c.Id))
                .Select(c => new
                {
                    c.Id, c.DisplayName, c.ParentCustomerId, c.ParentSharePercent,
                    Form = c.Profile == null ? LegalForm.Unknown : c.Profile.LegalForm,
                })
                .ToListAsync(ct);
            var roles = (await db.PersonCompanyRoles.AsNoTracking()
                    .Where(r => ids.Contains(r.CustomerId) && (r.EndDate == null || r.EndDate >= today))
                    .Select(r => new { r.CustomerId, r.PersonId, r.Person.DisplayName, r.Role, r.SharePercent, r.IsUbo })
                    .ToListAsync(ct))
                .ToLookup(r => r.CustomerId);
            var holders = (await db.CompanyRelations.AsNoTracking()
                    .Where(r => ids.Contains(r.CustomerId))
                    .Select(r => new { r.CustomerId, r.HolderCustomerId, r.SharePercent, r.Role })
                    .ToListAsync(ct))
                .ToLookup(r => r.CustomerId);

            next = [];
            foreach (var c in companies)
            {
                var held = holders[c.Id].Select(h => new UboCompanyHolder(h.HolderCustomerId, h.SharePercent, h.Role)).ToList();
                result[c.Id] = new UboCompany(c.Id, c.DisplayName, c.Form, c.ParentCustomerId, c.ParentSharePercent,
                    roles[c.Id].Select(r => new UboRole(r.PersonId, r.DisplayName, r.Role, r.SharePercent, r.IsUbo)).ToList(),
                    held);
                if (c.ParentCustomerId is { } parent) next.Add(parent);
                next.AddRange(held.Select(h => h.CompanyId));
            }
        }
        return result;
    }

    public async Task<List<UboCandidate>> UbosAsync(Guid customerId, CancellationToken ct = default)
        => UboFinder.Find(customerId, await UboCompaniesAsync(customerId, ct), await RegimeAsync(ct));

    public Task<WwftFileView?> LoadAsync(Guid customerId, CancellationToken ct = default)
        => BuildViewAsync(customerId, ct);

    /// <summary>Loads and scores the whole file; null when the customer does not exist.</summary>
    public async Task<WwftFileView?> BuildViewAsync(Guid customerId, CancellationToken ct = default)
    {
        var customer = await db.Customers.AsNoTracking().Include(c => c.Profile)
            .SingleOrDefaultAsync(c => c.Id == customerId, ct);
        if (customer is null) return null;

        var profile = customer.Profile;
        var form = profile?.LegalForm ?? LegalForm.Unknown;
        var s = await settings.GetAsync(ct);
        var today = Today();
        var regime = s.Regime(today);
        var file = await db.WwftFiles.AsNoTracking().SingleOrDefaultAsync(f => f.CustomerId == customerId, ct);

        var people = await WwftPeople.LoadAsync(db, [customerId], ct);
        var companies = await UboCompaniesAsync(customerId, ct);
        var ubos = UboFinder.NotApplicable(form) ? [] : UboFinder.Find(customerId, companies, regime);
        var shareUnknown = UboFinder.NotApplicable(form) ? [] : UboFinder.ShareUnknown(customerId, companies, ubos);
        var signals = UboFinder.NotApplicable(form) ? [] : UboFinder.Signals(customerId, companies, regime);

        var checks = await db.WwftPersonChecks.AsNoTracking().Where(c => c.CustomerId == customerId)
            .ToDictionaryAsync(c => c.PersonId, ct);
        var hits = await db.WwftSanctionsHits.AsNoTracking().Where(h => h.CustomerId == customerId)
            .OrderByDescending(h => h.FoundAt).ToListAsync(ct);
        var verifications = await db.WwftIdentityVerifications.AsNoTracking().Where(v => v.CustomerId == customerId)
            .OrderByDescending(v => v.VerifiedAt).ToListAsync(ct);
        var reviews = await db.WwftReviews.AsNoTracking().Where(r => r.CustomerId == customerId)
            .OrderByDescending(r => r.CompletedAt).ToListAsync(ct);
        var questionnaire = await db.WwftQuestionnaires.AsNoTracking()
            .Where(q => q.CustomerId == customerId && q.Status != WwftQuestionnaireStatus.Cancelled)
            .OrderByDescending(q => q.CreatedAt).FirstOrDefaultAsync(ct);

        var lists = s.ActiveLists.Where(l => l.EntryCount > 0).ToList();
        var listsLoaded = lists.Count > 0 || await db.WwftSanctionsEntries.AnyAsync(ct);

        // Everyone the file covers: the company's people and the UBOs through a holding.
        var personIds = people.Select(p => p.PersonId).Concat(ubos.Select(u => u.PersonId)).Distinct().ToList();
        var persons = await db.Persons.AsNoTracking().Where(p => personIds.Contains(p.Id)).ToListAsync(ct);
        var withDocument = (await db.WwftIdDocuments.AsNoTracking()
                .Where(d => d.PersonId != null && personIds.Contains(d.PersonId.Value) && d.Status == WwftIdDocumentStatus.Confirmed)
                .Select(d => d.PersonId!.Value).ToListAsync(ct))
            .ToHashSet();
        var personGaps = persons
            .Select(p => new CddGap(p.Id, p.DisplayName, CddData.PersonGaps(p, withDocument.Contains(p.Id))))
            .Where(g => g.Missing.Count > 0).OrderBy(g => g.Name).ToList();
        var entityGaps = form == LegalForm.PrivateIndividual ? [] : CddData.EntityGaps(customer, profile, people);

        // Countries the file touches: the seat, and the people's nationalities and residence.
        var countries = new[] { profile?.Country }
            .Concat(people.SelectMany(p => new[] { p.Nationality, p.Country }))
            .Concat(persons.SelectMany(p => new[] { p.Nationality, p.Country }))
            .Concat(checks.Values.Select(c => c.OtherNationalities))
            .SelectMany(c => WwftSettings.Parse(c))
            .ToHashSet();
        var highRisk = s.HighRiskCountries.Where(countries.Contains).ToList();

        var anyPep = checks.Values.Any(c => WwftReviewTriggers.IsPep(c.PepStatus));
        var companyIds = companies.Keys.ToList();
        var foreign = (await db.Customers.AsNoTracking()
                .Where(c => companyIds.Contains(c.Id) && c.Profile != null && c.Profile.Country != "NL")
                .Select(c => c.Id).ToListAsync(ct))
            .ToHashSet();
        var stak = companies.Values.Where(UboFinder.IsStak).Select(c => c.Id).ToHashSet();
        var (risk, reasons) = WwftRisk.Suggest(new RiskFacts(
            form, profile?.Country ?? "NL", customer.ParentCustomerId is not null,
            ubos.Count > 0 && ubos.All(u => u.IsPseudo), anyPep,
            hits.Any(h => h.Status != WwftHitStatus.FalsePositive), highRisk,
            profile?.Nominees == true, regime,
            WwftRisk.StructureReasons(customerId, companies, stak, foreign)));

        var graded = file?.RiskOverride ?? risk;
        var checklist = Checklist(file, profile, form, personIds, checks, hits, listsLoaded, graded,
            new ChecklistContext(regime, personGaps, entityGaps, anyPep, highRisk.Count > 0));

        return new WwftFileView
        {
            Customer = customer,
            Profile = profile,
            File = file,
            Status = WwftStatuses.Of(file, today),
            Today = today,
            Questionnaire = questionnaire,
            SuggestedRisk = risk,
            SanctionsListLoaded = listsLoaded,
            People = people,
            Ubos = ubos,
            UbosShareUnknown = shareUnknown,
            UboSignals = signals,
            PersonChecks = checks,
            Hits = hits,
            Verifications = verifications,
            Reviews = reviews,
            RiskReasons = reasons,
            HighRiskCountries = highRisk,
            SanctionsLists = lists.Select(l => l.Code).ToList(),
            Checklist = checklist,
            PersonGaps = personGaps,
            EntityGaps = entityGaps,
            RepresentativeSuggestion = WwftAutoFill.SuggestRepresentative(form, people, ubos)!,
            Regime = regime,
        };
    }

    /// <summary>The checklist of the file, in the words of the regime that applies.</summary>
    private static List<WwftCheckItem> Checklist(WwftFile? f, CompanyProfile? profile, LegalForm form,
        List<Guid> personIds, Dictionary<Guid, WwftPersonCheck> checks, List<WwftSanctionsHit> hits,
        bool listsLoaded, WwftRiskLevel risk, ChecklistContext c)
    {
        var noUbos = UboFinder.NotApplicable(form);
        var high = risk == WwftRiskLevel.High || c.AnyPep;
        WwftCheckItem Item(string key, bool done, bool required = true) =>
            new(key, ComplianceRegimes.CheckText(key, c.Regime), done, required);

        var items = new List<WwftCheckItem>
        {
            Item("client", f is { ClientVerificationMethod: not WwftVerificationMethod.None, ClientVerifiedOn: not null }),
            Item("representative", f is { RepresentativeVerified: true, RepresentativeAuthorityChecked: true }
                && !string.IsNullOrWhiteSpace(f.RepresentativeName)),
            Item("ubos", f?.UbosConfirmed == true, !noUbos),
            Item("uboregister", f?.UboRegisterCheckedOn is not null
                && (!f.UboRegisterDiscrepancy || f.UboDiscrepancyReportedOn is not null), !noUbos),
            Item("purpose", !string.IsNullOrWhiteSpace(f?.Purpose) && !WwftAutoFill.PurposeToCheck(f)),
            Item("pep", personIds.All(id => checks.TryGetValue(id, out var k) && k.PepStatus != WwftPepStatus.Unknown)),
            Item("sanctions", listsLoaded && !hits.Any(h => h.Status == WwftHitStatus.Possible)),
            Item("countries", f?.HighRiskCountryCheckedOn is not null),
            Item("funds", !string.IsNullOrWhiteSpace(profile?.SourceOfFunds), high),
            Item("approval", f?.SeniorApprovalOn is not null && !string.IsNullOrWhiteSpace(f.SeniorApprovalBy), high),
        };
        if (c.Regime == ComplianceRegime.Amlr)
        {
            items.Add(Item("cdd-data", c.PersonGaps.Count == 0));
            items.Add(Item("entity-data", c.EntityGaps.Count == 0, form != LegalForm.PrivateIndividual));
        }
        return items;
    }

    /// <summary>The customer's file, tracked; created when there is none yet.</summary>
    public async Task<WwftFile> FileAsync(Guid customerId, string? byName, CancellationToken ct = default)
    {
        var file = db.WwftFiles.Local.FirstOrDefault(f => f.CustomerId == customerId)
            ?? await db.WwftFiles.SingleOrDefaultAsync(f => f.CustomerId == customerId, ct);
        if (file is not null) return file;

        file = new WwftFile { CustomerId = customerId, UpdatedAt = clock.GetUtcNow(), UpdatedByName = byName };
        db.WwftFiles.Add(file);
        audit.Add("wwft.file_created", customerId, nameof(WwftFile), customerId.ToString(), null, actorName: byName);
        return file;
    }

    /// <summary>The person's check on this file, tracked; created (no PEP check yet) when there is none.</summary>
    public async Task<WwftPersonCheck> PersonCheckAsync(Guid customerId, Guid personId, CancellationToken ct = default)
    {
        var check = db.WwftPersonChecks.Local.FirstOrDefault(c => c.CustomerId == customerId && c.PersonId == personId)
            ?? await db.WwftPersonChecks.SingleOrDefaultAsync(c => c.CustomerId == customerId && c.PersonId == personId, ct);
        if (check is not null) return check;

        check = new WwftPersonCheck { Id = Guid.NewGuid(), CustomerId = customerId, PersonId = personId, PepStatus = WwftPepStatus.Unknown };
        db.WwftPersonChecks.Add(check);
        return check;
    }

    public void PersonCheckChanged(WwftPersonCheck check, string? byName)
    {
        check.UpdatedAt = clock.GetUtcNow();
        check.UpdatedByName = byName;
        audit.Add("wwft.person_check_changed", check.CustomerId, nameof(WwftPersonCheck), check.PersonId.ToString(), new
        {
            Pep = check.PepStatus.ToString(), check.PepCheckedOn,
            Identity = check.IdentityMethod.ToString(), check.IdentityVerifiedOn, check.OtherNationalities,
        }, actorName: byName);
    }

    /// <summary>Stamps the file as changed and records what changed.</summary>
    public void Touch(WwftFile file, string? byName, object? details)
    {
        file.UpdatedAt = clock.GetUtcNow();
        file.UpdatedByName = byName;
        audit.Add("wwft.file_updated", file.CustomerId, nameof(WwftFile), file.CustomerId.ToString(), details, actorName: byName);
    }

    /// <summary>The firm's own risk choice, or null to follow the suggestion again.</summary>
    public void OverrideRisk(WwftFile file, WwftRiskLevel? risk, string? reason, string? byName)
    {
        file.RiskOverride = risk;
        file.RiskOverrideReason = risk is null ? null : reason;
        file.UpdatedAt = clock.GetUtcNow();
        file.UpdatedByName = byName;
        audit.Add("wwft.risk_override", file.CustomerId, nameof(WwftFile), file.CustomerId.ToString(),
            new { Risk = risk?.ToString(), Reason = file.RiskOverrideReason }, actorName: byName);
    }

    /// <summary>Records the decision on a possible match; returns the review reasons it withdrew.</summary>
    public async Task<List<WwftReviewReason>> ReviewHitAsync(WwftSanctionsHit hit, WwftHitStatus status, string? note,
        string? byName, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        hit.Status = status;
        hit.DismissReason = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        // Setting a hit back to possible withdraws the earlier decision.
        hit.ReviewedAt = status == WwftHitStatus.Possible ? null : now;
        hit.ReviewedByName = status == WwftHitStatus.Possible ? null : byName;
        audit.Add("wwft.sanctions_hit_reviewed", hit.CustomerId, nameof(WwftSanctionsHit), hit.Id.ToString(),
            new { Status = status.ToString(), hit.SubjectName, hit.ListName, Note = hit.DismissReason }, actorName: byName);

        var file = await db.WwftFiles.SingleOrDefaultAsync(f => f.CustomerId == hit.CustomerId, ct);
        if (file is null) return [];
        var hits = await db.WwftSanctionsHits.Where(h => h.CustomerId == hit.CustomerId).ToListAsync(ct);
        return WwftReviewTriggers.WithdrawClearedSanctions(file, hits, await settings.GetAsync(ct), now, audit, byName);
    }

    /// <summary>Withdraws the PEP review reasons of people who are no longer a PEP, with the checks as they stand unsaved.</summary>
    public async Task<List<WwftReviewReason>> WithdrawClearedPepsAsync(Guid customerId, string? byName, CancellationToken ct = default)
    {
        var file = await FileAsync(customerId, byName, ct);
        if (await LoadAsync(customerId, ct) is not { } view) return [];
        var checks = (await db.WwftPersonChecks.Where(c => c.CustomerId == customerId).ToListAsync(ct))
            .Concat(db.WwftPersonChecks.Local.Where(c => c.CustomerId == customerId))
            .Distinct().ToList();
        return WwftReviewTriggers.WithdrawClearedPeps(file, checks, WwftReviewTriggers.Names(view),
            await settings.GetAsync(ct), clock.GetUtcNow(), audit, byName);
    }

    /// <summary>
    /// Completes the review when every required checklist item is done: freezes the snapshot,
    /// plans the next review and clears the review marks. Saves. False when items are open.
    /// </summary>
    public async Task<bool> CompleteAsync(Guid customerId, string? byName, CancellationToken ct = default)
    {
        if (await LoadAsync(customerId, ct) is not { CanComplete: true } view) return false;

        var s = await settings.GetAsync(ct);
        var file = await FileAsync(customerId, byName, ct);
        var now = clock.GetUtcNow();
        var risk = view.Risk;
        var snapshot = await SnapshotAsync(view, ct);

        file.CompletedAt = now;
        file.CompletedByName = byName;
        file.CompletedRisk = risk;
        file.CompletedRegime = view.Regime.ToString();
        file.NextReviewDate = s.NextReviewDate(view.Today, risk);
        file.ReviewBaselineJson = WwftReviewTriggers.BaselineJson(view);
        file.ReviewNeededAt = null;
        file.ReviewNeededJson = null;
        file.ReviewStartedAt = null;
        file.ReviewStartedByName = null;
        file.MarkedDueAt = null;
        file.MarkedOverdueAt = null;
        file.UpdatedAt = now;
        file.UpdatedByName = byName;

        var review = new WwftReview
        {
            Id = Guid.NewGuid(),
            CustomerId = customerId,
            CustomerName = view.Customer.DisplayName,
            KvkNumber = view.Profile?.KvkNumber is { Length: <= 8 } kvk ? kvk : null,
            CompletedAt = now,
            CompletedByName = byName,
            RiskLevel = risk,
            Regime = view.Regime.ToString(),
            NextReviewDate = file.NextReviewDate,
            SnapshotJson = JsonSerializer.Serialize(snapshot, Json),
        };
        db.WwftReviews.Add(review);
        audit.Add("wwft.review_completed", customerId, nameof(WwftReview), review.Id.ToString(), new
        {
            Risk = risk.ToString(), Regime = review.Regime,
            Next = file.NextReviewDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        }, actorName: byName);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>The file as it stands, frozen for the review record.</summary>
    private async Task<WwftSnapshot> SnapshotAsync(WwftFileView v, CancellationToken ct)
    {
        var f = v.File;
        var p = v.Profile;
        var ids = WwftReviewTriggers.Names(v).Keys.ToList();
        var persons = await db.Persons.AsNoTracking().Where(x => ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        var documents = (await db.WwftIdDocuments.AsNoTracking()
                .Where(d => d.CustomerId == v.Customer.Id && d.PersonId != null && d.Status == WwftIdDocumentStatus.Confirmed)
                .ToListAsync(ct))
            .ToLookup(d => d.PersonId!.Value);
        return new WwftSnapshot
        {
            Regime = v.Regime.ToString(),
            LegalBasis = ComplianceRegimes.LegalBasis(v.Regime),
            SeniorApproval = new WwftSnapshot.SnapshotApproval { On = f?.SeniorApprovalOn, By = f?.SeniorApprovalBy },
            Company = new WwftSnapshot.SnapshotCompany
            {
                DisplayName = v.Customer.DisplayName, LegalName = p?.LegalName, LegalForm = v.LegalForm.ToString(),
                KvkNumber = p?.KvkNumber, Country = p?.Country, Rsin = p?.Rsin,
                RegisteredOffice = p is null ? null : string.Join(" ", new[] { p.Street, p.HouseNumber, p.Postcode, p.City }.Where(x => !string.IsNullOrWhiteSpace(x))),
                Lei = p?.Lei, PrincipalPlaceOfBusiness = p?.PrincipalPlaceOfBusiness, Nominees = p?.Nominees, NomineeNote = p?.NomineeNote,
            },
            Risk = v.Risk.ToString(),
            RiskReasons = v.RiskReasons,
            Suggested = v.SuggestedRisk.ToString(),
            Override = f?.RiskOverride?.ToString(),
            RiskOverrideReason = f?.RiskOverrideReason,
            Client = new WwftSnapshot.SnapshotClient
            {
                Method = f?.ClientVerificationMethod.ToString(), ClientVerifiedOn = f?.ClientVerifiedOn,
                ClientVerificationNote = f?.ClientVerificationNote,
            },
            Representative = new WwftSnapshot.SnapshotRepresentative
            {
                Name = f?.RepresentativeName, Verified = f?.RepresentativeVerified == true,
                AuthorityChecked = f?.RepresentativeAuthorityChecked == true, AutoFilled = f?.RepresentativeAutoFilled == true,
                ConfirmedAt = f?.RepresentativeConfirmedAt, ConfirmedBy = f?.RepresentativeConfirmedByName,
            },
            Ubos = v.Ubos.Select(u => new WwftSnapshot.SnapshotUbo
            {
                Name = u.Name, Percent = u.Percent, Reason = u.Reason, IsPseudo = u.IsPseudo,
                Basis = u.Basis.ToString(), ShareUnknown = u.ShareUnknown,
            }).ToList(),
            UbosConfirmed = f?.UbosConfirmed == true,
            UboRegister = new WwftSnapshot.SnapshotUboRegister
            {
                CheckedOn = f?.UboRegisterCheckedOn, Discrepancy = f?.UboRegisterDiscrepancy == true,
                Note = f?.UboRegisterDiscrepancyNote, ReportedOn = f?.UboDiscrepancyReportedOn,
            },
            Purpose = f?.Purpose,
            SourceOfFunds = p?.SourceOfFunds,
            HighRiskCountries = v.HighRiskCountries,
            HighRiskCountriesCheckedOn = f?.HighRiskCountryCheckedOn,
            SanctionsListLoaded = v.SanctionsListLoaded,
            SanctionsLists = v.SanctionsLists,
            People = ids.Select(id =>
            {
                var row = v.People.FirstOrDefault(x => x.PersonId == id);
                var person = persons.GetValueOrDefault(id);
                var check = v.PersonChecks.GetValueOrDefault(id);
                var ubo = v.Ubos.FirstOrDefault(u => u.PersonId == id);
                return new WwftSnapshot.SnapshotPerson
                {
                    Name = WwftReviewTriggers.Names(v)[id],
                    Roles = row?.Roles.Select(r => r.ToString()).ToList() ?? ["UBO"],
                    DateOfBirth = person?.DateOfBirth, PlaceOfBirth = person?.PlaceOfBirth,
                    Nationalities = string.Join(",", new[] { person?.Nationality, check?.OtherNationalities }.Where(x => !string.IsNullOrWhiteSpace(x))),
                    Address = person is null ? null : string.Join(", ", new[] { person.Street, person.City, person.Country }.Where(x => !string.IsNullOrWhiteSpace(x))),
                    IdDocuments = documents[id].Select(d => new WwftSnapshot.SnapshotIdDocument
                    {
                        Kind = d.DocumentKind, Country = d.IssuingCountry, Expiry = d.ExpiryDate,
                        Last4 = d.NumberMasked is { Length: >= 4 } n ? n[^4..] : null,
                    }).ToList(),
                    Share = row?.SharePercent ?? ubo?.Percent,
                    Ubo = ubo is not null,
                    Pep = check?.PepStatus.ToString(), PepCheckedOn = check?.PepCheckedOn, PepNote = check?.PepNote,
                    Identity = check?.IdentityMethod.ToString(), IdentityVerifiedOn = check?.IdentityVerifiedOn,
                };
            }).ToList(),
            Sanctions = v.Hits.Select(h => new WwftSnapshot.SnapshotHit
            {
                SubjectName = h.SubjectName, ListName = h.ListName, ListSource = h.ListSource, Score = h.Score,
                Status = h.Status.ToString(), ReviewNote = h.DismissReason, ReviewedByName = h.ReviewedByName, ReviewedAt = h.ReviewedAt,
            }).ToList(),
            Notes = f?.Notes,
            Verifications = v.Verifications.Select(x => new WwftSnapshot.SnapshotVerification
            {
                Provider = x.Provider, Simulated = x.Simulated, VerifiedName = x.VerifiedName, DateOfBirth = x.DateOfBirth,
                VerifiedAt = x.VerifiedAt, TransactionId = x.TransactionId, NameMatched = x.NameMatched,
            }).ToList(),
            Questionnaire = v.Questionnaire is { } q ? new WwftSnapshot.SnapshotQuestionnaire
            {
                Status = q.Status.ToString(), CreatedAt = q.CreatedAt, SubmittedAt = q.SubmittedAt, SubmittedByName = q.SubmittedByName,
                Purpose = q.Purpose, UboChanges = q.UboChanges, SourceOfFunds = q.SourceOfFunds,
                AcceptedAt = q.AcceptedAt, AcceptedByName = q.AcceptedByName,
            } : null,
        };
    }
}
