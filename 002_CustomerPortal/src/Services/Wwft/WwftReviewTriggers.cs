using System.Globalization;
using System.Text.Json;
using CustomerPortal.Data;
using System.Linq;
using CustomerPortal.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The triggers that ask for a new compliance review.
///
/// Art. 8.8: the file is reviewed "at an interval laid down in the procedures", and a
/// review "will in any case take place" when decisive file information (ownership) changes
/// or when the records suggest a higher risk. The interval itself is planned by the engine;
/// this is the part that decides when a standing deadline is no longer good enough.
///
/// The reasons are stored on the file, so the manager sees what is due; each reason ends on
/// its own, when the fact has been reviewed.
/// </summary>
public partial class WwftReviewTriggers(AppDbContext db, WwftService wwft, AuditLog audit, TimeProvider clock)
{
    public const string IdExpired = "id-expired";
    public const string Ubos = "ubos";
    public const string LegalForm = "legal-form";
    public const string Structure = "structure";
    public const string Sanctions = "sanctions";
    public const string Pep = "pep";
    public const string ClientProposal = "client-proposal";
    public const string ClientUbos = "client-ubos";
    public const string ClientCompany = "client-company";
    public const string ClientId = "client-id";

    /// <summary>How far in, in days, a review has to lie to be clearly "needed soon".</summary>
    public const int NeededWithinDays = 30;

    public static string Text(string key) => key switch
    {
        IdExpired => "ID document of a UBO or representative expired",
        Ubos => "The UBOs changed",
        LegalForm => "The legal form changed",
        Structure => "The holding structure changed",
        Sanctions => "New possible sanctions match",
        Pep => "New PEP",
        ClientProposal => "The client proposed a change in owners or structure",
        ClientUbos => "The client reported that the owners (UBOs) changed",
        ClientCompany => "The client reported that the company details changed",
        ClientId => "The client reported that an ID document is no longer valid",
        _ => "Review needed",
    };

    /// <summary>What one reason looks like on screen.</summary>
    public static string Describe(WwftReviewReason r, IStringLocalizer L)
    {
        // The legal form travels as its enum name; a name that no longer parses is shown
        // as it stands.
        string Form(string name) =>
            Enum.TryParse(name, out LegalForm f) ? L[WwftText.Name(f)] : name;

        var detail = r.Detail;

        // A legal-form detail is stored as "old|new" enum names. Only a split into exactly two
        // parts is rewritten; any other detail is shown raw.
        if (r.Key == LegalForm && detail?.Split('|') is [var was, var now])
            detail = Form(was) + " → " + Form(now);

        // A structure detail is also "before|after". An empty side means there was no holding on
        // that side and is shown as the localized "none".
        if (r.Key == Structure && detail?.Split('|') is [var before, var after])
            detail = (before.Length == 0 ? L["none"] : before) + " → " + (after.Length == 0 ? L["none"] : after);

        return string.IsNullOrWhiteSpace(detail) ? L[Text(r.Key)] : $"{L[Text(r.Key)]}: {detail}";
    }

    public static List<WwftReviewReason> Parse(string? json)
    {
        // An empty or unreadable list counts as no reasons. CheckAsync then sees every detected
        // reason as new and records it again.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<WwftReviewReason>>(json, WwftService.Json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>The reviewed set as it is stored on the file: the legal form, the parent,
    /// the UBOs with their percentage, and the persons who are PEPs.</summary>
    public static string BaselineJson(WwftFileView v) =>
        JsonSerializer.Serialize(new WwftReviewBaseline(
            v.LegalForm.ToString(),
            v.Customer.ParentCustomerId,
            null,
            v.Ubos.Select(u => new BaselineUbo(u.PersonId, u.Name, u.Percent)).ToList(),
            v.PersonChecks.Values
                .Where(c => IsPep(c.PepStatus))
                .Select(c => c.PersonId).ToList(),
            [],
            false),
            WwftService.Json);

    /// <summary>The reviewed set of the last accepted screening.</summary>
    public static WwftReviewBaseline? Baseline(WwftFile? file, WwftReview? lastReview)
    {
        if (!string.IsNullOrWhiteSpace(file?.ReviewBaselineJson))
        {
            try
            {
                return JsonSerializer.Deserialize<WwftReviewBaseline>(
                    file.ReviewBaselineJson, WwftService.Json);
            }
            catch (JsonException)
            {
                // A broken baseline falls back to the snapshot of the last screening.
            }
        }

        if (string.IsNullOrWhiteSpace(lastReview?.SnapshotJson))
            return null;

        // A screening from before the baseline was stored on the file. Its snapshot still
        // holds the UBOs with their percentage and the people with their PEP status; which
        // persons were behind the rows is not in it.
        try
        {
            using var doc = JsonDocument.Parse(lastReview.SnapshotJson);
            var root = doc.RootElement;

            // A snapshot without a string legal form gives "". Compare skips the legal-form check
            // on an empty value, so an old snapshot cannot raise that reason.
            var legalForm = root.TryGetProperty("company", out var company)
                && company.TryGetProperty("legalForm", out var lf)
                && lf.ValueKind == JsonValueKind.String ? lf.GetString() ?? "" : "";

            var ubos = new List<BaselineUbo>();
            if (root.TryGetProperty(WwftReviewTriggers.Ubos, out var list)
                && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var ubo in list.EnumerateArray())
                {
                    // UBOs whose share was marked unknown are left out of the baseline. If one
                    // appears later with a percentage, it is reported as added.
                    if (ubo.TryGetProperty("shareUnknown", out var unknown)
                        && unknown.ValueKind == JsonValueKind.True)
                        continue;

                    var name = ubo.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    decimal? percent = ubo.TryGetProperty("percent", out var p)
                        && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : null;
                    // Snapshots hold no person ids, so Guid.Empty is stored. That forces Compare
                    // to match these UBOs by name.
                    ubos.Add(new BaselineUbo(Guid.Empty, name, percent));
                }
            }

            var pepNames = new List<string>();
            if (root.TryGetProperty("people", out var rows) && rows.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in rows.EnumerateArray())
                {
                    // The snapshot holds the status as its enum name. Only Pep and
                    // FamilyOrAssociate count, the same two values IsPep accepts.
                    if (row.TryGetProperty(WwftReviewTriggers.Pep, out var status)
                        && status.GetString() is "Pep" or "FamilyOrAssociate"
                        && row.TryGetProperty("name", out var name))
                        pepNames.Add(name.GetString() ?? "");
                }
            }

            // FromSnapshot makes Compare test PEPs against PepNames, because PepPersonIds is empty
            // here.
            return new WwftReviewBaseline(
                legalForm, null, null, ubos, [], pepNames, FromSnapshot: true);
        }
        catch (JsonException)
        {
            // An unreadable snapshot gives no baseline.
            return null;
        }
    }

    /// <summary>The reasons that concern ownership or structure.</summary>
    public static readonly IReadOnlySet<string> OwnershipKeys = new HashSet<string>
        { Ubos, LegalForm, Structure, ClientProposal, ClientUbos };

    /// <summary>The fields that hold ownership and structure.</summary>
    public static readonly string[] OwnershipFields =
        ["CompanyRoles", "CompanyShare", "Company.LegalForm", "Company.HasHolding", "Company.HoldingKvk", "Company.StructureNote"];

    public static List<WwftReviewReason> Compare(WwftReviewBaseline baseline, WwftFileView v)
    {
        var reasons = new List<WwftReviewReason>();

        if (!string.IsNullOrEmpty(baseline.LegalForm) &&
            baseline.LegalForm != v.LegalForm.ToString())
        {
            reasons.Add(new WwftReviewReason(LegalForm, $"{baseline.LegalForm}|{v.LegalForm}"));
        }

        // Matching is by person id only when every baseline UBO has one. A snapshot baseline has
        // Guid.Empty ids, so matching falls back to trimmed, case-insensitive names. An empty
        // baseline also counts as matching by id.
        var byId = baseline.Ubos.All(u => u.PersonId != Guid.Empty);
        var changed = new List<string>();

        foreach (var u in v.Ubos.OrderBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var was = baseline.Ubos.FirstOrDefault(b => byId
                ? b.PersonId == u.PersonId
                : string.Equals(b.Name.Trim(), u.Name.Trim(), StringComparison.OrdinalIgnoreCase));

            if (was is null)
            {
                changed.Add($"+ {u.Name}");
                continue;
            }

            // A change below one hundredth of a percent is rounding, not a change in ownership.
            if (was.Percent is { } before && u.Percent is { } now
                && Math.Abs(before - now) >= 0.01m)
            {
                // Percentages use the invariant culture, so the stored detail does not depend on
                // the server locale. This matters because CheckAsync compares details as exact
                // strings.
                changed.Add($"{u.Name}: {before.ToString("0.##", CultureInfo.InvariantCulture)} % → {now.ToString("0.##", CultureInfo.InvariantCulture)} %");
            }
        }

        // A UBO that has gone away counts too. Shown with a minus so it is told apart from
        // a person still there.
        foreach (var b in baseline.Ubos.Where(b =>
            !v.Ubos.Any(u => byId ? u.PersonId == b.PersonId
                : string.Equals(b.Name.Trim(), u.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            .OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            changed.Add($"− {b.Name}");
        }

        if (changed.Count > 0)
            reasons.Add(new WwftReviewReason(Ubos, string.Join("; ", changed)));

        var names = Names(v);

        foreach (var c in v.PersonChecks.Values.Where(c => IsPep(c.PepStatus)))
        {
            // A PEP check for a person with no name in the view gives the detail "". A snapshot
            // baseline can only match that against an empty stored name.
            var name = names.GetValueOrDefault(c.PersonId, "");

            if (baseline.FromSnapshot
                ? !baseline.PepNames.Contains(name, StringComparer.OrdinalIgnoreCase)
                : !baseline.PepPersonIds.Contains(c.PersonId))
                reasons.Add(new WwftReviewReason(Pep, name));
        }

        return reasons;
    }

    /// <summary>
    /// When a person is in both People and Ubos, the People name is kept, because DistinctBy keeps
    /// the first entry.
    /// </summary>
    public static Dictionary<Guid, string> Names(WwftFileView v) =>
        v.People.Select(p => (p.PersonId, p.Name))
            .Concat(v.Ubos.Select(u => (u.PersonId, u.Name)))
            .DistinctBy(p => p.PersonId)
            .ToDictionary(p => p.PersonId, p => p.Name);

    /// <summary>
    /// What changed since the last completed review: the legal form, UBOs and PEPs against the reviewed baseline,
    /// the holding above the company, new possible sanctions matches, and expired ID documents of the UBOs and the
    /// representative. Nothing for a file that was never completed.
    /// </summary>
    public async Task<List<WwftReviewReason>> DetectAsync(WwftFileView view, CancellationToken ct = default)
    {
        if (view.File is not { CompletedAt: { } completedAt } file) return [];
        var reasons = new List<WwftReviewReason>();

        var baseline = Baseline(file, view.Reviews.FirstOrDefault());
        if (baseline is not null)
        {
            reasons.AddRange(Compare(baseline, view));
            if (!baseline.FromSnapshot && baseline.ParentCustomerId != view.Customer.ParentCustomerId)
            {
                var ids = new[] { baseline.ParentCustomerId, view.Customer.ParentCustomerId }.OfType<Guid>().ToList();
                var names = await db.Customers.AsNoTracking().Where(c => ids.Contains(c.Id))
                    .ToDictionaryAsync(c => c.Id, c => c.DisplayName, ct);
                string Name(Guid? id) => id is { } k ? names.GetValueOrDefault(k, "?") : "";
                reasons.Add(new WwftReviewReason(Structure,
                    Cut($"{Name(baseline.ParentCustomerId)}|{Name(view.Customer.ParentCustomerId)}", 500)));
            }
        }

        foreach (var subject in view.Hits
                     .Where(h => h.Status != WwftHitStatus.FalsePositive && h.FoundAt > completedAt)
                     .Select(h => h.SubjectName).Distinct())
            reasons.Add(new WwftReviewReason(Sanctions, subject));

        // The people whose identity the file rests on: the UBOs and the representative.
        var people = view.Ubos.Select(u => u.PersonId).ToList();
        if (file.RepresentativePersonId is { } representative) people.Add(representative);
        var expired = (await db.WwftIdDocuments.AsNoTracking()
                .Where(d => d.CustomerId == view.Customer.Id && d.Status == WwftIdDocumentStatus.Confirmed
                    && d.PersonId != null && people.Contains(d.PersonId.Value) && d.ExpiryDate != null)
                .Select(d => new { PersonId = d.PersonId!.Value, Expiry = d.ExpiryDate!.Value })
                .ToListAsync(ct))
            .GroupBy(d => d.PersonId)
            .Where(g => g.Max(d => d.Expiry) < view.Today)
            .Select(g => g.Key).ToList();
        var namesOf = Names(view);
        foreach (var id in expired)
            reasons.Add(new WwftReviewReason(IdExpired, namesOf.GetValueOrDefault(id,
                file.RepresentativePersonId == id ? file.RepresentativeName ?? "" : "")));

        return reasons;
    }

    /// <summary>Checks every completed file of an active customer and returns the ones that
    /// got new reasons.</summary>
    public async Task<List<Guid>> MarkNeededAsync(CancellationToken ct = default)
    {
        // Only the ids are read here. CheckAsync loads each file again with tracking so that its
        // changes can be saved.
        var ids = await db.WwftFiles.AsNoTracking()
            .Where(f => f.CompletedAt != null && f.Customer.Status == CustomerStatus.Active)
            .Select(f => f.CustomerId).ToListAsync(ct);

        var marked = new List<Guid>();
        foreach (var id in ids)
            if (await CheckAsync(id, ct)) marked.Add(id);

        // CheckAsync does not save. All files are written in this one call, so cancelling before
        // it saves nothing.
        await db.SaveChangesAsync(ct);
        return marked;
    }

    public async Task<bool> CheckAsync(Guid customerId, CancellationToken ct = default)
    {
        var view = await wwft.LoadAsync(customerId, ct);
        // A file that was never completed has no baseline to compare against and is never marked.
        if (view?.File?.CompletedAt is null)
            return false;

        var found = await DetectAsync(view, ct);
        var file = await db.WwftFiles.SingleAsync(f => f.CustomerId == customerId, ct);

        var known = Parse(file.ReviewNeededJson);
        var now = clock.GetUtcNow();
        // A reason is new only if no stored reason has the same key and the same detail. A changed
        // detail under the same key, such as new percentages, is added beside the old one. At is
        // set only on new reasons.
        var added = found.Where(r =>
                !known.Any(k => k.Key == r.Key && k.Detail == r.Detail))
            .Select(r => r with { At = now }).ToList();

        if (added.Count == 0)
            return false;

        var due = file.NextReviewDate;

        var newDue = view.Today.AddDays(NeededWithinDays);
        // This keeps the time the first open reason appeared. Later reasons do not move it.
        file.ReviewNeededAt ??= now;
        file.ReviewNeededJson = JsonSerializer.Serialize(known.Concat(added).ToList(), WwftService.Json);

        // The date only moves earlier. Example: on 1 March the new due date is 31 March. A due
        // date of 15 April becomes 31 March, while 10 March stays as it is.
        if (file.NextReviewDate is null || file.NextReviewDate > newDue)
            file.NextReviewDate = newDue;

        audit.Add("wwft.review_needed", customerId, "WwftFile", customerId.ToString(),
            new
            {
                reasons = added.Select(r => new { r.Key, r.Detail }),
                prevDue = due?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                newDue = file.NextReviewDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            }, byUserId: null, byName: "system");

        return true;
    }

    /// <summary>Withdraws the sanctions reasons whose name has no open hit since the last
    /// accepted screening.</summary>
    public static List<WwftReviewReason> WithdrawClearedSanctions(
        WwftFile file, IEnumerable<WwftSanctionsHit> hits, WwftSettings s, DateTimeOffset now,
        AuditLog audit, string? byName)
    {
        if (file.CompletedAt is not { } completedAt) return [];

        // Hits found after the last accepted screening that were not ruled out.
        var open = hits
            .Where(h => h.Status != WwftHitStatus.FalsePositive && h.FoundAt > completedAt)
            .Select(h => h.SubjectName)
            .ToHashSet(StringComparer.Ordinal);

        return WithdrawCleared(file,
            r => r.Key == Sanctions && !open.Contains(r.Detail ?? ""), s, now, audit, byName);
    }

    /// <summary>Reasons that the PEP fact no longer holds after a screening.</summary>
    /// <remarks>
    /// Matched to the file's persons by name, the same terms the reasons were written in.
    /// Only the persons in <paramref name="names"/> count.
    /// </remarks>
    public static List<WwftReviewReason> WithdrawClearedPeps(
        WwftFile file, IEnumerable<WwftPersonCheck> checks, IReadOnlyDictionary<Guid, string> names,
        WwftSettings s, DateTimeOffset now, AuditLog audit, string? byName)
    {
        // Checks for persons who are not in names are ignored, so they can neither keep nor clear
        // a reason.
        var scanned = checks.Where(c => names.ContainsKey(c.PersonId)).ToList();

        // A name stays a PEP as long as any person of that name still is one.
        var stillPep = scanned.Where(c => IsPep(c.PepStatus)).Select(c => names[c.PersonId])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A name is cleared only if no person with that name is still a PEP. If two people share a
        // name and one of them is a PEP, the reason stays.
        var notPep = scanned.Where(c => !IsPep(c.PepStatus)).Select(c => names[c.PersonId])
            .Where(n => !stillPep.Contains(n)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        return WithdrawCleared(file,
            r => r.Key == Pep && notPep.Contains(r.Detail ?? ""), s, now, audit, byName);
    }

    /// <summary>Whether the status is a PEP: a position or a family tie.</summary>
    public static bool IsPep(WwftPepStatus status)
        => status is WwftPepStatus.Pep or WwftPepStatus.FamilyOrAssociate;

    public static List<WwftReviewReason> WithdrawCleared(
        WwftFile file, Func<WwftReviewReason, bool> cleared, WwftSettings s, DateTimeOffset now,
        AuditLog audit, string? byName)
    {
        // A file that was never completed keeps its reasons. Nothing is withdrawn.
        if (file.CompletedAt is null) return [];

        var known = Parse(file.ReviewNeededJson);
        var withdrawn = known.Where(cleared).ToList();
        if (withdrawn.Count == 0) return [];

        // Except compares whole records, including At. The withdrawn items come from this same
        // list, so exactly those are removed.
        var remaining = known.Except(withdrawn).ToList();
        var due = file.NextReviewDate;

        file.ReviewNeededJson = remaining.Count == 0
            ? null
            : JsonSerializer.Serialize(remaining, WwftService.Json);
        // The start time becomes the earliest At among the remaining reasons. If none of them has
        // an At, the previous value is kept.
        file.ReviewNeededAt = remaining.Count == 0
            ? null
            : remaining.Min(r => r.At) ?? file.ReviewNeededAt;

        // Only reasons pull the review forward (CheckAsync's rule); with reasons withdrawn,
        // the planned date may move it back out.
        if (WwftReviewPlanning.Planned(file, s) is { } planned
            && (due is null || planned > due))
        {
            // The date only moves later here. A planned date earlier than the current due date
            // leaves it unchanged.
            file.NextReviewDate = planned;

            var today = WwftReviewPlanning.LocalDate(now);
            // The overdue and due-soon marks are cleared only when the new date is no longer
            // overdue, or no longer within the 30-day window. Otherwise they stay.
            if (planned >= today) file.MarkedOverdueAt = null;
            if (planned > today.AddDays(NeededWithinDays)) file.MarkedDueAt = null;
        }

        audit.Add("wwft.review_needed_withdrawn", file.CustomerId, "WwftFile", file.CustomerId.ToString(),
            new
            {
                reasons = withdrawn.Select(r => new { r.Key, r.Detail }),
                remaining = remaining.Select(r => new { r.Key, r.Detail }),
                prevDue = due?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                newDue = file.NextReviewDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            }, byUserId: null, byName: byName);

        return withdrawn;
    }

    private static string Cut(string value, int max) =>
        value.Length <= max ? value : value[..(max - 3)] + "...";
}
