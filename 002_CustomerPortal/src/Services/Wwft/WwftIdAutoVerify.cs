using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Ticks client identification, purpose and representative on a customer's Wwft file when every relevant person
/// has a confirmed, unexpired passport or ID card on record, and withdraws those ticks once that basis is gone.
/// </summary>
public class WwftIdAutoVerify(AppDbContext db, WwftService wwft, AuditLog audit, TimeProvider clock, IStringLocalizer<SharedResource> L)
{
    public const string System = "system";
    public const string BlockStart = "[auto]";
    public const string BlockEnd = "[/auto]";

    /// <summary>What the last run wrote: the values it replaced, the block text and which ticks are ours to withdraw.</summary>
    public sealed record State(bool MethodSet, WwftVerificationMethod MethodBefore, DateOnly? VerifiedOnBefore, DateOnly? VerifiedOn, string? Block, bool PurposeTicked, bool RepresentativeTicked, List<Guid> Documents);
    /// <summary>The document backing one person: confirmed, read, and not expired today.</summary>
    public sealed record Source(Guid PersonId, string PersonName, Guid DocumentId, string Kind, string? Last4, DateOnly ReadOn);

    /// <summary>The state stored in the file's <c>IdAutoJson</c> column.</summary>
    public static State? StateOf(WwftFile f) => f.IdAutoJson is null ? null : JsonSerializer.Deserialize<State>(f.IdAutoJson);
    static void Save(WwftFile f, State? s) => f.IdAutoJson = s is null ? null : JsonSerializer.Serialize(s);

    /// <summary>The last four letters or digits of a masked document number, so the note never holds the full number.</summary>
    public static string? Last4(string? masked)
    {
        var digits = new string((masked ?? "").Where(char.IsAsciiLetterOrDigit).ToArray());
        // For example "NX**-**12 34" keeps "1234"; a masked value with no letters or digits gives
        // null, which the note shows as "-".
        return digits.Length == 0 ? null : digits.Length > 4 ? digits[^4..] : digits;
    }

    /// <summary>
    /// Replaces the text between the markers in a note, keeping what the clerk wrote by hand; a null block removes it.
    /// </summary>
    public static string? WithBlock(string? note, string? block)
    {
        var cut = note ?? "";
        var start = cut.IndexOf(BlockStart, StringComparison.Ordinal);
        var end = start < 0 ? -1 : cut.IndexOf(BlockEnd, start, StringComparison.Ordinal);
        // Only the first marker pair is cut out; without a closing marker the whole note counts as
        // the clerk's text.
        var before = start >= 0 && end >= 0 ? (cut[..start] + cut[(end + BlockEnd.Length)..]).Trim() : cut.Trim();
        if (block is null) return before.Length == 0 ? null : before;

        var line = BlockStart + " " + block + " " + BlockEnd;
        // The column holds 500 characters; the clerk's text goes first and the block is shortened to fit.
        var budget = NoteMax - (before.Length == 0 ? 0 : before.Length + 1);
        if (budget < BlockStart.Length + BlockEnd.Length + 10) return before; // no room left for a block
        // Keeps the block within budget: the cut leaves room for the markers, two spaces and the
        // ellipsis, so the line length equals the budget. With a 490-character clerk text the
        // budget is 9, below the minimum of 20, so the block is dropped.
        if (line.Length > budget) line = BlockStart + " " + block[..(budget - BlockStart.Length - BlockEnd.Length - 3)] + "… " + BlockEnd;
        return before.Length == 0 ? line : before + "\n" + line;
    }
    const int NoteMax = 500;

    /// <summary>
    /// The persons on the customer's file together with the UBO candidates, by person id.
    /// </summary>
    public async Task<Dictionary<Guid, string>> RelevantPersonsAsync(Guid customerId, CancellationToken ct = default)
    {
        var people = await WwftPeople.LoadAsync(db, [customerId], ct);
        var ubos = await wwft.UbosAsync(customerId, ct);
        var persons = new Dictionary<Guid, string>();
        // TryAdd keeps the first name seen, so the file's people take precedence over UBO
        // candidates with the same id.
        foreach (var p in people) persons.TryAdd(p.PersonId, p.Name);
        foreach (var u in ubos) persons.TryAdd(u.PersonId, u.Name);
        return persons;
    }

    /// <summary>
    /// Per person whose identity method is an ID copy, the most recently read confirmed passport or ID card that has not expired.
    /// </summary>
    public async Task<Dictionary<Guid, Source>> SourcesAsync(Guid customerId, IReadOnlyDictionary<Guid, string> persons, CancellationToken ct = default)
    {
        var today = wwft.Today();
        // Includes documents added in this request but not yet saved.
        var docs = (await db.WwftIdDocuments.Where(d => d.CustomerId == customerId).ToListAsync(ct))
            .Concat(db.WwftIdDocuments.Local.Where(d => d.CustomerId == customerId)).Distinct()
            .Where(d => db.Entry(d).State != EntityState.Deleted).ToList();
        var checks = (await db.WwftPersonChecks.Where(c => c.CustomerId == customerId).ToListAsync(ct))
            .Concat(db.WwftPersonChecks.Local.Where(c => c.CustomerId == customerId)).Distinct().GroupBy(c => c.PersonId).ToDictionary(g => g.Key, g => g.First());

        var found = new Dictionary<Guid, Source>();
        foreach (var (personId, name) in persons)
        {
            // Persons whose identity method is not an ID copy get no source, and with them no full
            // coverage.
            if (!checks.TryGetValue(personId, out var pc) || pc.IdentityMethod is not WwftVerificationMethod.IdDocumentCopy) continue;
            var best = docs
                .Where(d => d.Status is WwftIdDocumentStatus.Confirmed && d.PersonId == personId && d.DocumentKind is "passport" or "id-card" && d.CheckedOn.HasValue && d.ExpiryDate >= today)
                .OrderByDescending(d => d.CheckedOn).ThenByDescending(d => d.DecidedAt).FirstOrDefault();
            if (best is not null) found[personId] = new Source(personId, name, best.Id, best.DocumentKind, Last4(best.NumberMasked), best.CheckedOn!.Value);
        }
        return found;
    }

    /// <summary>The note text naming each person's document kind, last four characters and read date.</summary>
    public string BlockText(IEnumerable<Source> sources) => L["Verified with ID documents read: {0}", string.Join("; ", sources.OrderBy(s => s.PersonName, StringComparer.CurrentCultureIgnoreCase).Select(s =>
        L["{0} ({1}, number ending {2}, read on {3})", s.PersonName, L[WwftIdDocumentText.Kind(s.Kind)].Value.ToLowerInvariant(), s.Last4 ?? "-", s.ReadOn.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)].Value))].Value;

    /// <summary>
    /// Recomputes the automatic ticks on this customer's file. Returns true when something was changed.
    /// </summary>
    public async Task<bool> RecalculateAsync(Guid customerId, CancellationToken ct = default)
    {
        var persons = await RelevantPersonsAsync(customerId, ct);
        var sources = await SourcesAsync(customerId, persons, ct);
        // With no relevant persons nothing is ticked: an empty set must not pass as everyone
        // verified.
        var all = persons.Count > 0 && persons.Keys.All(sources.ContainsKey);

        // Looks in the change tracker first so a file created earlier in this request is found
        // rather than created twice.
        var file = db.WwftFiles.Local.FirstOrDefault(f => f.CustomerId == customerId) ?? await db.WwftFiles.SingleOrDefaultAsync(f => f.CustomerId == customerId, ct);
        // A file is created only when ticks are due; a customer without a file and without full
        // coverage is left alone.
        if (file is null && !all) return false;
        file ??= await wwft.FileAsync(customerId, WwftIdAutoVerify.System, ct);

        var before = StateOf(file);
        var now = clock.GetUtcNow();
        var events = new List<string>();

        var due = before?.RepresentativeTicked ?? false;
        if (WwftAutoFill.RepresentativeToCheck(file) && file.RepresentativePersonId is { } rep && sources.TryGetValue(rep, out var card))
        {
            file.RepresentativeConfirmedAt = now;
            file.RepresentativeConfirmedByName = WwftIdAutoVerify.System;
            due = true;
            events.Add("representative");
            audit.Add("wwft.representative_confirmed", customerId, "WwftFile", customerId.ToString(), new { who = file.RepresentativeName, personId = rep, confirmed = true, byIdDocument = new[] { card.DocumentId } }, null, WwftIdAutoVerify.System);
        }
        else if (due && file.RepresentativeConfirmedByName == WwftIdAutoVerify.System && !(file.RepresentativePersonId is { } stillThere && sources.ContainsKey(stillThere)))
        {
            file.RepresentativeConfirmedAt = null;
            file.RepresentativeConfirmedByName = null;
            due = false;
            events.Add("representative-withdrawn");
        }
        // A clerk who re-confirmed the representative took it over, so it is no longer ours to
        // withdraw.
        if (due && file.RepresentativeConfirmedByName != WwftIdAutoVerify.System) due = false;

        if (all)
        {
            var docs = sources.Values.ToList();
            // The verification date is the latest read date, since identification is complete only
            // once the last person's document was read.
            var confirmed = docs.Max(s => s.ReadOn);
            // Ids are sorted so the stored list stays the same regardless of dictionary order.
            var ids = docs.Select(s => s.DocumentId).Order().ToList();

            // The method is only ours to set when it is empty or still exactly what we set last time.
            var tickable = file.ClientVerificationMethod == default || (before?.MethodSet == true && file.ClientVerificationMethod == WwftVerificationMethod.IdDocumentCopy && file.ClientVerifiedOn == before.VerifiedOn);
            // Once we have set the method, the values held from before our first change are
            // carried forward unchanged, so a withdrawal restores what the clerk had and not our
            // own earlier tick.
            var next = new State(tickable, before?.MethodSet == true ? before.MethodBefore : file.ClientVerificationMethod, before?.MethodSet == true ? before.VerifiedOnBefore : file.ClientVerifiedOn, tickable ? confirmed : null, BlockText(docs), before?.PurposeTicked == true && file.PurposeConfirmedByName == WwftIdAutoVerify.System, due, ids);
            if (tickable && !(file.ClientVerificationMethod == WwftVerificationMethod.IdDocumentCopy && file.ClientVerifiedOn == confirmed))
            {
                file.ClientVerificationMethod = WwftVerificationMethod.IdDocumentCopy;
                file.ClientVerifiedOn = confirmed;
                events.Add("method");
            }
            // The note is rewritten only when the block text changed, so repeated runs do not
            // rewrite the note or add audit entries.
            if (next.Block != before?.Block)
            {
                file.ClientVerificationNote = WithBlock(file.ClientVerificationNote, next.Block);
                events.Add("note");
            }

            // The tick from an earlier run stays ours only while the clerk has not confirmed it
            // under another name.
            var purposeTick = before?.PurposeTicked == true && file.PurposeConfirmedByName == WwftIdAutoVerify.System;
            if (WwftAutoFill.PurposeToCheck(file))
            {
                file.PurposeConfirmedAt = now;
                file.PurposeConfirmedByName = WwftIdAutoVerify.System;
                purposeTick = true;
                events.Add("purpose");
                audit.Add("wwft.purpose_confirmed", customerId, "WwftFile", customerId.ToString(), new { purpose = true, basis = true, byIdDocument = ids }, null, WwftIdAutoVerify.System);
            }
            Save(file, next with { PurposeTicked = purposeTick });
            if (events.Count > 0) { Touch(file, now); audit.Add("wwft.id_auto_verified", customerId, "WwftFile", customerId.ToString(), new { changed = events, method = file.ClientVerificationMethod.ToString(), verifiedOn = file.ClientVerifiedOn?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), persons = persons.Count, sources = docs.Select(s => new { personId = s.PersonId, documentId = s.DocumentId, kind = s.Kind, last4 = s.Last4, readOn = s.ReadOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }) }, null, WwftIdAutoVerify.System); }
            return events.Count > 0;
        }

        if (before is not null)
        {
            if (before.MethodSet && file.ClientVerificationMethod == WwftVerificationMethod.IdDocumentCopy && file.ClientVerifiedOn == before.VerifiedOn)
            {
                file.ClientVerificationMethod = before.MethodBefore;
                file.ClientVerifiedOn = before.VerifiedOnBefore;
                events.Add("method-withdrawn");
            }
            // The block is removed only when it was ours and its start marker is still in the
            // note.
            if (before.Block is not null && file.ClientVerificationNote?.Contains(BlockStart, StringComparison.Ordinal) == true)
            {
                file.ClientVerificationNote = WithBlock(file.ClientVerificationNote, null);
                events.Add("note-withdrawn");
            }
            // The purpose tick is withdrawn only when a copy of the file with just its purpose
            // fields still counts as needing a check, so a purpose the clerk has since filled in
            // stays ticked.
            if (before.PurposeTicked && file.PurposeConfirmedByName == WwftIdAutoVerify.System && WwftAutoFill.PurposeToCheck(new WwftFile { Purpose = file.Purpose, PurposeProposal = file.PurposeProposal }))
            {
                file.PurposeConfirmedAt = null;
                file.PurposeConfirmedByName = null;
                events.Add("purpose-withdrawn");
            }
            // A representative tick that is still ours survives the loss of the other ticks, so
            // the state is kept with just that flag; with nothing left of ours the column is
            // cleared.
            Save(file, due ? new State(false, default, null, null, null, false, true, []) : null);
        }
        else if (due) Save(file, new State(false, default, null, null, null, false, true, []));

        // The entry is logged as withdrawn only when every change was a withdrawal.
        if (events.Count > 0) { Touch(file, now); audit.Add("wwft.id_auto_" + (events.All(c => c.EndsWith("-withdrawn", StringComparison.Ordinal)) ? "withdrawn" : "verified"), customerId, "WwftFile", customerId.ToString(), new { changed = events, persons = persons.Count, withId = sources.Count }, null, WwftIdAutoVerify.System); }
        return events.Count > 0;
    }

    static void Touch(WwftFile file, DateTimeOffset now) { file.UpdatedAt = now; file.UpdatedByName = WwftIdAutoVerify.System; }
}
