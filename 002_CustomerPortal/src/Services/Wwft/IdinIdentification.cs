using System.Globalization;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Verifying a stakeholder's identity over iDIN.
///
/// A passed iDIN check marks the stakeholder as identified on the files they are on, and
/// the open request for their identity document is marked not applicable. Whether a check
/// still counts depends on the risk level of the file when the check was made and now.
/// </summary>
public class IdinIdentification
{
    private readonly AppDbContext _db;
    private readonly WwftService _wwft;
    private readonly WwftSettingsStore _settings;
    private readonly DocumentRequestService _requests;
    private readonly AuditLog _audit;
    private readonly CurrentCustomer _current;

    /// <summary>The audit event recorded when an iDIN identification is applied to a person.</summary>
    public const string IdentifiedEvent = "wwft.idin_identification";

    /// <summary>The note written on a document request retired by an iDIN identification.</summary>
    public const string IdentifiedText = "Identified via iDIN on {0}";

    public IdinIdentification(
        AppDbContext db,
        WwftService wwft,
        WwftSettingsStore settings,
        DocumentRequestService requests,
        AuditLog audit,
        CurrentCustomer current)
    {
        _db = db;
        _wwft = wwft;
        _settings = settings;
        _requests = requests;
        _audit = audit;
        _current = current;
    }

    /// <summary>The note an open request is annotated with when an iDIN check retires it.</summary>
    public static string RequestNote(DateOnly on) =>
        "Geïdentificeerd via iDIN op " + on.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>The path of the portal step that starts an identification for a stakeholder.</summary>
    public static string StartPath(Guid personId, string back) =>
        "/Portal/Idin?handler=Start&personId=" + personId + "&back=" + Uri.EscapeDataString(back);

    /// <summary>A return address within the portal; anything else falls back to the Wwft page.</summary>
    public static string SafeBack(string? back) =>
        !string.IsNullOrWhiteSpace(back) && back.Length <= 300 &&
        back.StartsWith("/Portal/", StringComparison.OrdinalIgnoreCase) &&
        !back.StartsWith("//", StringComparison.Ordinal) && !back.Contains('\\') &&
        !back.Contains("://", StringComparison.Ordinal)
            ? back
            : "/Portal/Wwft";

    /// <summary>The local calendar day a check was made on.</summary>
    public static DateOnly LocalDate(DateTimeOffset at) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local).DateTime);

    /// <summary>
    /// Whether a check still counts, given the risk the file is at now and the risk it was
    /// at when the check was made. A check made while the file was at a lower risk than it
    /// is now no longer counts.
    /// </summary>
    public static bool StillCounts(WwftRiskLevel? atCheck, WwftRiskLevel? now) =>
        now is null || now <= (atCheck ?? WwftRiskLevel.Standard);

    /// <summary>Whether iDIN can be used at all, and whether it is the simulated provider.</summary>
    public async Task<(bool available, bool simulated)> ProviderAsync(CancellationToken ct = default)
    {
        var settings = await _settings.GetAsync(ct);
        var provider = _settings.ActiveProvider(settings);
        // The second flag is true for the simulated provider and for the cmcom provider in test
        // mode; when no provider is active both flags are false.
        return (provider is not null, provider == "simulated" || (provider == "cmcom" && settings.CmIdin.TestMode));
    }

    /// <summary>The company's present risk level, if it has been classified.</summary>
    public async Task<WwftRiskLevel?> RiskAsync(Guid customerId, CancellationToken ct = default) =>
        (await _wwft.LoadAsync(customerId, ct))?.Risk;

    /// <summary>
    /// The iDIN check currently standing for each of the given people — the most recent one,
    /// and whether it still counts. One query for all of them.
    /// </summary>
    public async Task<Dictionary<Guid, IdinCheck>> LatestAsync(
        IReadOnlyCollection<Guid> personIds, CancellationToken ct = default)
    {
        // Duplicate ids are removed first, and an empty list returns without querying.
        var ids = personIds.Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<Guid, IdinCheck>();

        // Simulated checks and checks whose name did not match never count as a standing check, so
        // they are filtered out before the latest one is picked.
        var rows = await _db.WwftIdentityVerifications.AsNoTracking()
            .Where(v => v.PersonId != null && ids.Contains(v.PersonId.Value) && v.NameMatched &&
                        !v.Simulated)
            .ToListAsync(ct);

        // When two checks for one person share the same timestamp, which one is picked is not
        // defined.
        var latest = rows.GroupBy(v => v.PersonId!.Value)
            .Select(g => g.OrderByDescending(v => v.VerifiedAt).First()).ToList();

        // The risk each file is at now, looked up once per company.
        var risks = new Dictionary<Guid, WwftRiskLevel?>();
        var result = new Dictionary<Guid, IdinCheck>();
        foreach (var v in latest)
        {
            // The risk lookup is cached per company, so people on the same file cause only one
            // load.
            if (!risks.TryGetValue(v.CustomerId, out var risk))
                risks[v.CustomerId] = risk = await RiskAsync(v.CustomerId, ct);
            result[v.PersonId!.Value] = new IdinCheck(
                v.Id, v.CustomerId, LocalDate(v.VerifiedAt), v.VerifiedName, v.DateOfBirth,
                v.VerifiedAddress, StillCounts(v.RiskLevel, risk));
        }
        return result;
    }

    /// <summary>
    /// Whether the person has a valid identity document, or a request for one that has been
    /// received. iDIN is offered only to people without either.
    /// </summary>
    public async Task<bool> HasIdDocumentAsync(Guid personId, CancellationToken ct = default)
    {
        var today = _wwft.Today();
        var documents = await _db.WwftIdDocuments.AsNoTracking()
            .Where(d => d.Status != WwftIdDocumentStatus.Dismissed &&
                        (d.PersonId == personId ||
                         d.Status == WwftIdDocumentStatus.Proposed && d.ProposedPersonId == personId))
            .Select(d => d.ExpiryDate)
            .ToListAsync(ct);
        // A proposed document counts only while it is proposed for this person; a document with no
        // expiry date counts as valid.
        if (documents.Any(e => e is null || e >= today)) return true;

        return await _db.DocumentRequests.AsNoTracking().AnyAsync(
            r => r.PersonId == personId && r.ItemKey == "identity.stakeholder" &&
                 r.Status == DocumentRequestStatus.Received, ct);
    }

    /// <summary>The choice page for a stakeholder, whichever way they arrived at it.</summary>
    public async Task<IdinChoiceModel> ChoiceAsync(Guid? personId, string back, CancellationToken ct = default)
    {
        var (available, simulated) = await ProviderAsync(ct);
        if (personId is not { } id)
            return new IdinChoiceModel(available, simulated, null, back, null, false);

        var last = (await LatestAsync([id], ct)).GetValueOrDefault(id);
        // iDIN is offered only when a provider is active, no check still counts, and the person
        // has neither a valid document nor a received request.
        var offer = available && (last is null || !last.Counts) && !await HasIdDocumentAsync(id, ct);
        return new IdinChoiceModel(available, simulated, id, back, last, offer);
    }

    /// <summary>
    /// The company whose file a stakeholder belongs to, if the signed-in person may deal
    /// with it — either as the stakeholder themselves, or as a user of the company the
    /// stakeholder is on.
    /// </summary>
    public async Task<Customer?> TargetAsync(ClaimsPrincipal user, Guid personId, CancellationToken ct = default)
    {
        // A principal without a parseable user id gets no company.
        if (!Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var userId)) return null;

        var ownPerson = await _db.Users.AsNoTracking()
            .Where(u => u.Id == userId && u.IsActive).Select(u => u.PersonId).SingleOrDefaultAsync(ct);
        // When the person is the signed-in user, the user's own file company is returned; an
        // inactive user yields an empty person id, which cannot match here.
        if (ownPerson == personId) return await _current.OwnFileCompanyAsync(ct);

        var company = await _current.GetAsync(ct);
        // Otherwise the person has to be among the stakeholders of the signed-in user's current
        // company.
        return company is not null &&
               (await WwftPeople.LoadAsync(_db, [company.Id], ct)).Any(p => p.PersonId == personId)
            ? company : null;
    }

    /// <summary>
    /// Applies a passed iDIN check to the file: the stakeholder counts as identified for
    /// every file they are on that has no confirmed, unexpired identity document of theirs;
    /// an open request for their identity document is marked not applicable; the step is
    /// recorded in the audit log.
    /// </summary>
    public async Task ApplyAsync(
        WwftIdentityVerification record, Guid personId, LegalForm form, bool isClient, string by,
        CancellationToken ct = default)
    {
        // The check's own local day, not today, is what is stored on the files, compared against
        // document expiry, and written in the request note and audit entry.
        var today = LocalDate(record.VerifiedAt);
        // Today's date decides which company roles are still current, so links that ended before
        // today are left out.
        var nowDate = _wwft.Today();

        // Every file the person is still at — the file the check was made on, and the file
        // each of their other links acts for.
        var companies = (await _db.PersonCompanyRoles.AsNoTracking()
                .Where(r => r.PersonId == personId && (r.EndDate == null || r.EndDate >= nowDate))
                .Select(r => r.CustomerId).ToListAsync(ct))
            .Concat(await _db.Persons.AsNoTracking().Where(p => p.Id == personId && p.ClientCustomerId != null)
                .Select(p => p.ClientCustomerId!.Value).ToListAsync(ct))
            .Append(record.CustomerId)
            .Distinct().ToList();
        var withDocument = await _db.WwftIdDocuments.AsNoTracking().Where(d =>
                d.PersonId == personId && d.Status == WwftIdDocumentStatus.Confirmed &&
                d.ExpiryDate != null && d.ExpiryDate >= today)
            .Select(d => d.CustomerId).Distinct().ToListAsync(ct);

        // Files holding a confirmed identity document of this person, still unexpired on the check
        // date, are left as they are; only the remaining files get iDIN as their identity method.
        foreach (var companyId in companies.Where(c => !withDocument.Contains(c)))
        {
            var check = await _wwft.PersonCheckAsync(companyId, personId, ct);
            check.IdentityMethod = WwftVerificationMethod.Idin;
            check.IdentityVerifiedOn = today;
            _wwft.PersonCheckChanged(check, by);
        }

        // Besides the person's own request, a client's check also retires the company-level
        // identity requests on the file the check was made on, those with no person and an item
        // key starting with "identity.".
        var open = await _db.DocumentRequests.Where(r => r.Status == DocumentRequestStatus.Open &&
                (r.PersonId == personId && r.ItemKey == "identity.stakeholder"
                 || isClient && r.CustomerId == record.CustomerId && r.PersonId == null &&
                    r.ItemKey != null && r.ItemKey.StartsWith("identity.")))
            .ToListAsync(ct);
        foreach (var r in open)
        {
            // The note is set after the status change, so this code's note is the one left on the
            // request.
            await _requests.MarkNotApplicableAsync(r, by, ct);
            r.ReceivedNote = RequestNote(today);
        }

        // The audit entry is recorded under the file the check was made on, even when other files
        // were changed too.
        _audit.Add(IdentifiedEvent, record.CustomerId, nameof(WwftIdentityVerification), record.Id.ToString(), new
        {
            StakeholderId = personId,
            record.Provider,
            On = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Companies = companies.Where(c => !withDocument.Contains(c)).ToList(),
            NotApplicableRequests = open.Select(r => r.Id).ToList(),
            Risk = record.RiskLevel?.ToString(),
            Form = form.ToString()
        });
    }
}
