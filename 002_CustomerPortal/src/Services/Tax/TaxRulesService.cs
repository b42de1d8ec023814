using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// Which rules apply for a year: the compiled-in rates for the year, overridden by the values stored in the database; a year known only from the database starts from the year it was copied from or from the newest compiled-in year.
/// </summary>
public class TaxRulesService(AppDbContext db, AuditLog audit, TimeProvider clock)
{
    public const string TargetType = "TaxRules";

    /// <summary>
    /// What applies for one year: every rule value, with the stored database row whenever one is in force.
    /// </summary>
    /// <remarks>
    /// One year is one unit, never mixed rows: if its own compiled-in rates exist, the database rows override them; otherwise the year it was copied from, with its database rows; otherwise the latest compiled-in year with its database rows.
    /// </remarks>
    public static async Task<ResolvedTaxRules> ResolveAsync(AppDbContext db, int year, CancellationToken ct = default)
    {
        var rows = await db.TaxRuleValues.AsNoTracking().Where(r => r.Year == year).ToListAsync(ct);
        var own = TaxRates.For(year);
        var copy = await db.TaxRuleYears.AsNoTracking().FirstOrDefaultAsync(y => y.Year == year, ct);
        // The year taken over from an earlier one as a copy, or without rules at all.
        TaxYearRates? resolved;
        // A year with its own compiled-in rates never follows a copy origin. A copy origin whose
        // CopiedFromYear links lead back to this year is not followed either.
        if (own is null && copy?.CopiedFromYear is { } from && from != year &&
            !await LeadsBackAsync(db, from, year, ct) &&
            await ResolveAsync(db, from, ct) is { Rates: { } source })
        {
            resolved = source with { Year = year };
            // Every value inherited through a copy is re-marked provisional, so a copied year
            // needs confirming even where the origin year was confirmed.
            foreach (var rule in TaxRules.All) resolved = rule.With(resolved, rule.ValueJson(resolved), rule.Check(resolved), rule.Source(resolved), true);
        }
        else
        {
            resolved = own;
        }
        // No rates and no copy record means the year is unknown. A database-only year also counts
        // as unknown while any rule that is not AddedLater lacks a stored row, so a partly
        // imported year shows no rules at all.
        if (resolved is null && (copy is null || TaxRules.All.Any(r => !r.AddedLater && rows.All(v => v.Key != r.Key))))
        {
            return new(year, null, Array.Empty<TaxRuleState>(), false, copy);
        }

        // Remembers whether the year resolved from its own rates or a copy, before the fallback
        // below fills resolved in.
        var found = resolved;
        // Fallback for a database-only year whose rows cover every required rule. It starts from
        // the newest compiled-in year, which the stored rows then override rule by rule.
        resolved ??= TaxRates.All[^1] with { Year = year };

        string? baseJson(TaxRule r) => own is null ? null : r.ValueJson(own);
        var values = new List<TaxRuleState>();
        foreach (var rule in TaxRules.All)
        {
            var row = rows.FirstOrDefault(r => r.Key == rule.Key);
            // A stored row that no longer validates is ignored and treated as absent, so the value
            // falls back to the resolved base rather than failing the whole year.
            if (row is not null && rule.Validate(row.ValueJson) is null)
            {
                resolved = rule.With(resolved, row.ValueJson, (RateCheck)row.Check, row.Source, row.Provisional);
            }
            else
            {
                row = null;
                // A rule the year has not stored yet is taken over from the latest year and marked provisional.
                if (own is null && rule.AddedLater && rows.All(v => v.Key != rule.Key) && found is null)
                    resolved = rule.With(resolved, rule.ValueJson(resolved), rule.Check(resolved), rule.Source(resolved), true);
            }
            values.Add(new TaxRuleState(
                rule, rule.ValueJson(resolved), rule.Check(resolved), rule.Source(resolved), rule.Provisional(resolved), baseJson(rule), row));
        }
        // The IsBuiltIn flag depends only on the year's own compiled-in rates, not on how many
        // rows override them.
        return new(year, resolved, values, own is not null, copy);
    }

    /// <summary>
    /// Which years exist: the compiled-in and the database ones together.
    /// </summary>
    public static async Task<IReadOnlyList<int>> YearsAsync(AppDbContext db, CancellationToken ct = default)
    {
        var stored = await db.TaxRuleYears.AsNoTracking().Select(y => y.Year).ToListAsync(ct);
        var list = new List<int>();
        // Union already removes duplicates, so a year both compiled in and stored appears once, in
        // ascending order.
        list.AddRange(TaxRates.All.Select(r => r.Year).Union(stored).Distinct().Order());
        return list;
    }

    public Task<ResolvedTaxRules> ResolveAsync(int year, CancellationToken ct = default) => ResolveAsync(db, year, ct);

    public Task<IReadOnlyList<int>> YearsAsync(CancellationToken ct = default) => YearsAsync(db, ct);

    /// <summary>
    /// Everything changed to a year's rules, newest first, at most 200 entries.
    /// </summary>
    public async Task<List<AuditEvent>> HistoryAsync(int year, CancellationToken ct = default)
    {
        // Must produce the same text as Id(year), because audit rows are matched on TargetId as a
        // string.
        var id = year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return await db.AuditEvents.AsNoTracking()
            .Where(a => a.TargetType == TargetType && a.TargetId == id)
            .OrderByDescending(a => a.Id).Take(200).ToListAsync(ct);
    }

    /// <summary>
    /// Saves one value. The return is the first complaint, or null when the value was saved.
    /// </summary>
    public async Task<TaxRuleError?> SetAsync(int year, string key, string text, RateCheck check, string source, bool provisional, string reason, string? actor, CancellationToken ct = default)
    {
        var rule = TaxRules.Find(key);
        var state = await ResolveAsync(year, ct);
        // An unknown key and a year without rules get the same message.
        if (rule is null || state.Rates is null) return new TaxRuleError("This year has no rules.");
        if (string.IsNullOrWhiteSpace(reason)) return new TaxRuleError("Give a reason for the change.");
        if (!TaxRules.ValidSource(source?.Trim())) return new TaxRuleError("The source must be a web address (https://...).");
        // The parsed json, not the raw text, is what gets stored and audited.
        if (rule.TryParse(text, out var json) is { } error) return error;

        // Single succeeds because ResolveAsync adds one state per rule in TaxRules.All whenever
        // Rates is non-null.
        var before = state.Values.Single(v => v.Rule == rule);
        await UpsertAsync(year, rule, json, check, source?.Trim() ?? "", provisional, reason.Trim(), actor, ct);
        audit.Add("tax_rules.value_changed", null, TargetType, Id(year),
            new { Year = year, Key = key, Before = before.Json, After = json, Check = TaxRules.CheckName(check), Provisional = provisional, Reason = reason.Trim() });
        // The upsert and the audit entry are saved in one SaveChangesAsync, so both are written or
        // neither is.
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>Returns the value to the year's compiled-in rate; false when nothing was stored there or the year has no own rules.</summary>
    public async Task<bool> ResetAsync(int year, string key, string? actor, CancellationToken ct = default)
    {
        var row = await db.TaxRuleValues.FirstOrDefaultAsync(v => v.Year == year && v.Key == key, ct);
        // Only a year with compiled-in rates can be reset. A database-only year returns false even
        // when a row exists, because without its row that year would lose the value.
        if (row is null || TaxRates.For(year) is not { } builtIn || TaxRules.Find(key) is not { } rule) return false;
        db.TaxRuleValues.Remove(row);
        audit.Add("tax_rules.value_reset", null, TargetType, Id(year),
            new { Year = year, Key = key, Before = row.ValueJson, After = rule.ValueJson(builtIn) }, null, actor);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Confirms the year's provisional rules (one, named or null for all) and returns how many rules changed.
    /// </summary>
    public async Task<int> ConfirmAsync(int year, string? key, string? actor, CancellationToken ct = default)
    {
        var state = await ResolveAsync(year, ct);
        var open = state.Values.Where(v => v.Provisional && (key is null || v.Rule.Key == key)).ToList();
        foreach (var v in open)
        {
            // Keeps the stored reason of the row if there is one. A value with no row (inherited
            // or fallback) is written with a null reason.
            await UpsertAsync(year, v.Rule, v.Json, v.Check, v.Source, false, v.Office?.Reason, actor, ct);
        }
        // With nothing provisional, no audit entry is written and nothing is saved, and the method
        // returns 0.
        if (open.Count > 0)
        {
            audit.Add(key is null ? "tax_rules.year_confirmed" : "tax_rules.value_confirmed", null, TargetType, Id(year),
                new { Year = year, Keys = open.Select(v => v.Rule.Key).ToArray() });
            await db.SaveChangesAsync(ct);
        }
        return open.Count;
    }

    /// <summary>Creates a new year as a copy of the <paramref name="from"/> year, which becomes its origin to follow.</summary>
    public async Task<TaxRuleError?> AddYearAsync(int year, int from, string? actor, CancellationToken ct = default)
    {
        // Range is inclusive: 2000 and 2100 are accepted.
        if (year is < TaxRules.MinYear or > TaxRules.MaxYear) return new TaxRuleError("The year must be between {0} and {1}.", TaxRules.MinYear, TaxRules.MaxYear);
        if ((await YearsAsync(ct)).Contains(year)) return new TaxRuleError("{0} already has rules.", year);
        var state = await ResolveAsync(from, ct);
        if (state.Rates is null) return new TaxRuleError("This year has no rules.");
        db.TaxRuleYears.Add(new TaxRuleYear { Year = year, CopiedFromYear = from, CreatedAt = clock.GetUtcNow(), CreatedByName = actor });
        // Written out under the new year, marked as provisional.
        foreach (var v in state.Values)
        {
            // Every rule is stored as a row, not just overrides. The new year is therefore
            // complete on its own, and later edits to the origin do not reach these values.
            await UpsertAsync(year, v.Rule, v.Json, v.Check, v.Source, true, null, actor, ct);
        }
        audit.Add("tax_rules.year_added", null, TargetType, Id(year), new { Year = year, From = from });
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>Deletes a year and its rules; false when the year has official rules in code, which are never deleted — only updated.</summary>
    public async Task<bool> DeleteYearAsync(int year, CancellationToken ct = default)
    {
        var meta = await db.TaxRuleYears.FirstOrDefaultAsync(y => y.Year == year, ct);
        if (meta is null || TaxRates.For(year) is not null) return false;
        var rows = await db.TaxRuleValues.Where(v => v.Year == year).ToListAsync(ct);
        db.TaxRuleValues.RemoveRange(rows);
        db.TaxRuleYears.Remove(meta);
        audit.Add("tax_rules.year_deleted", null, TargetType, Id(year), new { Year = year });
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>The body of a .tulos export, or null when the year is unknown.</summary>
    public async Task<string?> ExportAsync(int year, CancellationToken ct = default)
    {
        var state = await ResolveAsync(year, ct);
        if (state.Rates is null) return null;
        // WriteAsync records the export immediately, since this method calls no SaveChangesAsync.
        await audit.WriteAsync("tax_rules.exported", null, TargetType, Id(year), new { Year = year }, null, null, ct);
        return TaxRules.Export(state.Rates, clock.GetUtcNow());
    }

    /// <summary>
    /// Each <paramref name="file"/> row compared with what is stored now, plus the file's own complaints (a new year must contain every rule).
    /// </summary>
    public async Task<(IReadOnlyList<DiffLine> Lines, IReadOnlyList<TaxRuleError> Errors)> DiffAsync(TaxRules.ImportFile file, CancellationToken ct = default)
    {
        var state = await ResolveAsync(file.Year, ct);
        var current = state.Rates;
        var errors = new List<TaxRuleError>(file.Errors);
        if (current is null)
        {
            // A new year has no values to inherit: its file must set every one.
            var missing = TaxRules.All.Where(r => !r.AddedLater && file.Values.All(v => v.Rule != r))
                .Select(r => r.Key).ToList();
            // Only rules that are not AddedLater are required. AddedLater rules may be omitted,
            // because resolution fills them from the newest compiled-in year.
            if (missing.Count > 0) errors.Add(new TaxRuleError("{0} has no rules yet, so the file must contain every rule. Missing: {1}.", file.Year, string.Join(", ", missing)));
        }
        // Current is null for every line when the year is new, which makes each line count as
        // changed.
        var lines = file.Values.Select(v => new DiffLine(v.Rule, state.Values.FirstOrDefault(c => c.Rule == v.Rule), v)).ToList();
        return (lines, errors);
    }

    /// <summary>
    /// Applies the file's <em>changed</em> values with one reason and one audit row, and removes a value that returns to the compiled-in rate. Null on success, else the first problem.
    /// </summary>
    public async Task<TaxRuleError?> ApplyImportAsync(TaxRules.ImportFile file, string? reason, string? actor, string fileName, CancellationToken ct = default)
    {
        var (lines, errors) = await DiffAsync(file, ct);
        // Only the first error is reported, and nothing is written when any error exists.
        if (errors.Count > 0) return errors[0];

        var reasonText = string.IsNullOrWhiteSpace(reason) ? "Import " + fileName : reason.Trim();
        // Cut to 500 characters. The cut text is not trimmed again, so it may end in a space.
        reasonText = reasonText.Length > 500 ? reasonText[..500] : reasonText.Trim();
        var builtIn = TaxRates.For(file.Year);
        // A database-only year needs its TaxRuleYears record, or YearsAsync would not list it. The
        // record has no CopiedFromYear, so resolution uses the fallback.
        if (builtIn is null && !await db.TaxRuleYears.AnyAsync(y => y.Year == file.Year, ct))
            db.TaxRuleYears.Add(new TaxRuleYear { Year = file.Year, CreatedAt = clock.GetUtcNow(), CreatedByName = actor });

        var changed = new List<string>();
        foreach (var line in lines.Where(l => !l.Same))
        {
            var v = line.New;
            changed.Add(v.Rule.Key);
            // A value matching the compiled-in rate in every field is not stored. Any existing
            // override row is removed, so the year resolves to the built-in value again.
            if (builtIn is not null && v.Json == v.Rule.ValueJson(builtIn) && v.Check == v.Rule.Check(builtIn) && v.Source == v.Rule.Source(builtIn) && v.Provisional == v.Rule.Provisional(builtIn))
            {
                // Such a rule still counts in the audited Keys even when no row existed to remove.
                if (await db.TaxRuleValues.FirstOrDefaultAsync(r => r.Year == file.Year && r.Key == v.Rule.Key, ct) is { } row)
                    db.TaxRuleValues.Remove(row);
                continue;
            }
            await UpsertAsync(file.Year, v.Rule, v.Json, v.Check, v.Source, v.Provisional, reasonText, actor, ct);
        }

        audit.Add("tax_rules.imported", null, TargetType, Id(file.Year),
            new { Year = file.Year, File = fileName, Keys = changed.ToArray(), Reason = reasonText });
        await db.SaveChangesAsync(ct);
        return null;
    }

    private async Task UpsertAsync(int year, TaxRule rule, string json, RateCheck check, string source, bool provisional, string? reason, string? actor, CancellationToken ct)
    {
        // Checks the Local tracked rows first, so a row added earlier in the same unit of work is
        // updated rather than added twice before saving.
        var row = db.TaxRuleValues.Local.FirstOrDefault(v => v.Year == year && v.Key == rule.Key)
            ?? await db.TaxRuleValues.FirstOrDefaultAsync(v => v.Year == year && v.Key == rule.Key, ct);
        if (row is null)
        {
            row = new TaxRuleValue { Id = Guid.NewGuid(), Year = year, Key = rule.Key };
            db.TaxRuleValues.Add(row);
        }
        row.ValueJson = json;
        row.Check = (int)check;
        row.Source = source;
        row.Provisional = provisional;
        row.Reason = reason;
        row.ChangedAt = clock.GetUtcNow();
        row.ChangedByName = actor;
    }

    private static string Id(int year) => year.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static async Task<bool> LeadsBackAsync(AppDbContext db, int from, int year, CancellationToken ct)
    {
        var seen = new HashSet<int> { year };
        var at = from;
        while (TaxRates.For(at) is null)
        {
            if (!seen.Add(at)) return at == year;
            var link = await db.TaxRuleYears.AsNoTracking().FirstOrDefaultAsync(r => r.Year == at, ct);
            if (link?.CopiedFromYear is not { } next) return false;
            at = next;
        }
        return false;
    }

    /// <summary>One rule of a <b>.tulos</b> file against what is stored now.</summary>
    public sealed record DiffLine(TaxRule Rule, TaxRuleState? Current, TaxRules.ImportedValue New)
    {
        /// <summary>The file's value differs from the one in force.</summary>
        public bool ValueChanged => Current?.Json != New.Json;

        /// <summary>
        /// A missing current state counts as changed, so lines for a new year are always applied.
        /// </summary>
        public bool MetaChanged => Current is null || Current.Check != New.Check || Current.Source != New.Source || Current.Provisional != New.Provisional;

        public bool Same => !ValueChanged && !MetaChanged;
    }
}
