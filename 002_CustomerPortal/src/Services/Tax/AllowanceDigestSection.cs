/*
 * Builds a per-advisor digest of living clients, from customers with Status 0 managed by that
 * advisor, whose tax overviews for last year and this year show allowance hints or recovery
 * documents not yet reported. Each hint and recovery document gets a string key, and the keys
 * saved by the previous RememberAsync mark what was already reported. ComposeAsync returns the new
 * items plus every key seen now, and RememberAsync stores those keys.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.LawWatch;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace CustomerPortal.Services.Tax;

public class AllowanceDigestSection(
AppDbContext db,
TaxOverviewService overviews,
LawWatchSettingsStore store,
System.TimeProvider clock)
{
// The digest examines at most this many clients, taken in name order.
public const int MaxClients = 150;

public static string HintedKey(Guid advisorId)
=> "Allowances:Hinted:" + advisorId.ToString("N");

public async Task<AllowanceDigest> ComposeAsync(
Guid advisorId, CancellationToken ct = default)
{
// Distinct collapses a customer linked through several persons into one pair.
var pairs = await db.Persons.AsNoTracking()
.Where(p => p.ClientCustomerId != null && p.DateOfDeath == null)
.Join(db.Customers.AsNoTracking()
.Where(c => c.AccountManagerId == advisorId && c.Status == 0),
p => p.ClientCustomerId, c => (Guid?)c.Id,
(p, c) => new { c.Id, c.DisplayName })
.Distinct().ToListAsync(ct);

var saved = await store.GetValueAsync(HintedKey(advisorId), ct);
var prior = string.IsNullOrEmpty(saved)
? new List<string>()
: JsonSerializer.Deserialize<List<string>>(saved) ?? new List<string>();
var hinted = prior.ToHashSet();
var today = new List<string>();
var fresh = new List<AllowanceDigestItem>();

var now = clock.GetUtcNow().Year;
foreach (var c in pairs
.OrderBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
.Take(MaxClients))
{
foreach (var year in new[] { now - 1, now })
{
var ov = await overviews.BuildAsync(c.Id, year, ct);
// Skips years whose overview has no allowance section or one computed for another year.
if (ov.Allowances is not { } a || a.Year != year) continue;

var claimable = new List<AllowanceResult>();
foreach (var h in a.Hints)
{
// Including the person keeps the same hint kind for two household members distinct.
var key = $"{c.Id:N}:{year}:{h.Kind}:{h.PersonId:N}";
today.Add(key);
if (!hinted.Contains(key)) claimable.Add(h);
}
var newRecovery = false;
foreach (var d in a.Documents
.Where(d => d.Type == "allowance-recovery"))
{
var key = $"{c.Id:N}:{year}:recovery:{d.Source.RecognitionId:N}";
today.Add(key);
// One unseen recovery document flags the whole client-year.
newRecovery |= !hinted.Contains(key);
}
if (claimable.Count > 0 || newRecovery)
fresh.Add(new AllowanceDigestItem(
c.Id, c.DisplayName, year, claimable, newRecovery));
}
}

return new AllowanceDigest(fresh, today);
}

/// <summary>
/// Overwrites the previous keys, so keys absent now are forgotten and reported again if they
/// return. An empty key list stores null.
/// </summary>
public Task RememberAsync(
Guid advisorId, AllowanceDigest digest, CancellationToken ct = default)
=> store.SetValueAsync(HintedKey(advisorId),
digest.Keys.Count == 0
? null
: JsonSerializer.Serialize(digest.Keys.Distinct().ToList()),
ct);
}
