namespace CustomerPortal.Services.LawWatch;

using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Tracker configuration. Lives in the <c>Settings</c> table as JSON under
/// <see cref="LawWatchSettingsStore.SettingsKey"/> — editable in-app, no
/// redeploy.
/// </summary>
/// <remarks>
/// LawWatch watches what changes the advice we give: laws (wetten.overheid.nl),
/// tax pages (Belastingdienst feeds) and the rules that tie both to each client.
/// </remarks>
public sealed class LawWatchSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Defaults here apply whenever no stored blob exists or it cannot be read.
    /// </summary>
    public TimeOnly FetchAt { get; set; } = new(03, 30);
    public bool DigestEnabled { get; set; }
    public DayOfWeek DigestDay { get; set; } = DayOfWeek.Monday;
    public TimeOnly DigestAt { get; set; } = new(07, 00);
    public bool SendWhenEmpty { get; set; }
    public string BaseUrl { get; set; }

    /// <summary>Law kill-switch — disable to stop fetching wetten.overheid.nl.</summary>
    public bool WettenEnabled { get; set; } = true;

    /// <summary>Belastingdienst kill-switch — disable to stop fetching the feeds.</summary>
    public bool BelastingdienstEnabled { get; set; } = true;

    /// <summary>
    /// The fixed list of laws the firm applies, one row each, keyed by its BWB
    /// identifier. Edited in-app.
    /// </summary>
    public List<TrackedLaw> Laws { get; set; } = [.. DefaultLaws];

    /// <summary>The Belastingdienst RSS feeds.</summary>
    public List<string> Feeds { get; set; } = [.. DefaultFeeds];

    /// <summary>
    /// Topic tags and the phrases that raise them, one tag per line as
    /// <c>tag: phrase, phrase, …</c>. A trailing <c>*</c> makes a prefix match
    /// so one phrase covers an inflection family (hypotheek* → hypotheken,
    /// hypotheekrente). Defaults are the SME advisory topics; edit to fit.
    /// </summary>
    public string KeywordRules { get; set; } = Dedent("""
        box1-wage: loon, salaris, arbeidskorting, heffingskorting, algemene heffingskorting, tarief box 1, schijf, pensioen, aow, jaaropgaaf, inkomstenbelasting
        own-home: eigen woning, hypotheek*, hypotheekrente, eigenwoningforfait, eigenwoningschuld, wet hillen, aflossingsachterstand
        box3: box 3, sparen en beleggen, vermogensrendementsheffing, heffingsvrij vermogen, werkelijk rendement, forfaitair rendement, spaargeld, beleggingen
        entrepreneur: ondernemer*, zelfstandigenaftrek, mkb-winstvrijstelling, winst uit onderneming, startersaftrek, fiscale oudedagsreserve, kleinschaligheidsinvesteringsaftrek, kia, zzp, eenmanszaak, urencriterium
        vat: btw, omzetbelasting, kleineondernemersregeling, kor, btw-aangifte, btw-tarief, intracommunautair*
        payroll: loonheffing*, loonaangifte, werkgever*, werkkostenregeling, wkr, premies werknemersverzekeringen, gebruikelijk loon, fiets van de zaak, auto van de zaak, bijtelling
        corporate-tax: vennootschapsbelasting, vpb, fiscale eenheid, deelnemingsvrijstelling, earningsstripping, dividendbelasting, bv
        rental: verhuur*, huurinkomsten, verhuurderheffing, tweede woning, vakantiewoning, huurwoning
        gift-inheritance: schenk*, erfbelasting, erven, nalatenschap, successiewet, schenkbelasting, bedrijfsopvolgingsregeling, bor
        woz: woz, woz-waarde, waardering onroerende zaken, woz-beschikking
        wwft: wwft, witwassen, cliëntenonderzoek, ubo, ongebruikelijke transactie
        allowances: toeslag*, zorgtoeslag*, huurtoeslag*, kinderopvangtoeslag*, kindgebonden budget, dienst toeslagen
        healthcare-costs: zorgkosten, specifieke zorgkosten, ziektekosten, giften, persoonsgebonden aftrek
        procedure: bezwaar, beroep, aanslag, navorderingsaanslag, uitstel, belastingrente, invorderingsrente, boete, algemene wet inzake rijksbelastingen, awr, aangiftetermijn
        """);

    /// <summary>
    /// Law BWB identifier → topic tags; a hit in that law tags the item. One
    /// <c>BWB: tag, tag</c> per line.
    /// </summary>
    public string LawRules { get; set; } = Dedent("""
        BWBR0011353: box1-wage, own-home, box3, entrepreneur, rental, healthcare-costs
        BWBR0002471: payroll
        BWBR0002672: corporate-tax
        BWBR0002629: vat
        BWBR0002320: procedure
        BWBR0007119: woz, own-home
        BWBR0002226: gift-inheritance
        BWBR0024282: wwft
        """);

    /// <summary>
    /// Topic tags → client filters in the saved-list filter dialect. One
    /// <c>tag: filter</c> per line.
    /// </summary>
    public string ClientRules { get; set; } = Dedent("""
        box1-wage: private, wage
        own-home: home
        box3: box3>50000
        entrepreneur: entrepreneur
        vat: vat
        payroll: employer
        corporate-tax: company
        rental: landlord
        gift-inheritance: private + box3>100000
        woz: home, landlord
        allowances: private
        healthcare-costs: private
        """);

    /// <summary>
    /// Shared read-only lists; each new instance copies them through a spread, so editing one Laws
    /// list never changes these.
    /// </summary>
    public static readonly IReadOnlyList<TrackedLaw> DefaultLaws =
    [
        new("BWBR0011353", "Wet inkomstenbelasting 2001"),
        new("BWBR0002471", "Wet op de loonbelasting 1964"),
        new("BWBR0002672", "Wet op de vennootschapsbelasting 1969"),
        new("BWBR0002629", "Wet op de omzetbelasting 1968"),
        new("BWBR0002320", "Algemene wet inzake rijksbelastingen"),
        new("BWBR0007119", "Wet waardering onroerende zaken"),
        new("BWBR0002226", "Successiewet 1956"),
        new("BWBR0024282", "Wet ter voorkoming van witwassen en financieren van terrorisme"),
    ];

    /// <summary>
    /// Copied into each instance the same way as DefaultLaws.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultFeeds =
    [
        "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/berichten/nieuws/rss/nieuwsfeed_actueel_zakelijk.xml",
        "https://www.belastingdienst.nl/wps/wcm/connect/bldcontentnl/berichten/nieuws/rss/nieuwsfeed_actueel_particulier.xml",
    ];

    /// <summary>Strip the leading indentation off a raw-string block.</summary>
    public static string Dedent(string text) => string.Join(
        '\n',
        text.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
}

/// <summary>Last-tick outcome of one source, stored as JSON under <see cref="LawWatchSettingsStore.StatusKey"/>.</summary>
public sealed record LawWatchSourceStatus(
    string Source,
    DateTimeOffset? LastAttemptUtc,
    DateTimeOffset? LastSuccessUtc,
    bool Ok,
    int NewItems,
    string? Error);

/// <summary>Reads and writes tracker configuration backed by the <c>Settings</c> EAV table.</summary>
public class LawWatchSettingsStore(AppDbContext db, TimeProvider clock)
{
    /// <summary>Prefix of every tracker setting.</summary>
    public const string Prefix = "LawWatch:";

    /// <summary>Whole-object JSON blob holding <see cref="LawWatchSettings"/>.</summary>
    public const string SettingsKey = Prefix + "Settings";

    /// <summary>Local-date marker the fetch tick uses to fetch at most once per day.</summary>
    public const string LastFetchDayKey = Prefix + "LastFetchDay";

    /// <summary>Instant of the digest's last run.</summary>
    public const string LastDigestRunKey = Prefix + "LastDigestRun";

    /// <summary>
    /// Compact output keeps the stored blobs small; options are shared because building them per
    /// call is costly.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>Settings key holding one source's last-tick <see cref="LawWatchSourceStatus"/>.</summary>
    public static string StatusKey(string source) => Prefix + "Status:" + source;

    /// <summary>Settings key holding a URL's HTTP validators — 32 hex chars of its SHA-256.</summary>
    public static string ValidatorKey(string url) =>
        Prefix + "Http:" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url)))[..32];

    /// <summary>Settings key marking that a user's weekly email has gone out.</summary>
    public static string LastDigestKey(Guid managerId) => Prefix + "Digest:" + managerId.ToString("N");

    /// <summary>Settings key holding a user's opt-out — only ever present when on.</summary>
    public static string OptOutKey(Guid managerId) => Prefix + "OptOut:" + managerId.ToString("N");

    /// <summary>
    /// Returns the stored settings, or fresh defaults when the key is missing, empty or not valid
    /// JSON.
    /// </summary>
    public async Task<LawWatchSettings> GetAsync(CancellationToken ct = default)
    {
        var json = await GetValueAsync(SettingsKey, ct);
        if (string.IsNullOrEmpty(json))
            return new LawWatchSettings();
        try
        {
            // A JSON "null" deserializes to null, so the fallback keeps callers from ever getting
            // a null settings object.
            return JsonSerializer.Deserialize<LawWatchSettings>(json, Json) ?? new LawWatchSettings();
        }
        catch (JsonException)
        {
            // A corrupt blob falls back to defaults instead of failing the page; the next save
            // overwrites it.
            return new LawWatchSettings();
        }
    }

    /// <summary>
    /// Persist <paramref name="settings"/> and return the names of the fields
    /// that changed, one per field.
    /// </summary>
    public async Task<List<string>> SaveAsync(LawWatchSettings settings, Guid? userId, CancellationToken ct = default)
    {
        // The previous settings are read before the write so the diff compares against what is
        // stored; if the stored blob is unreadable, the diff runs against defaults.
        var previous = await GetAsync(ct);
        var changed = new List<string>();
        // Default serializer options are used here, not Json, which is fine because both sides of
        // a field go through the same call.
        void Field(string name, object? a, object? b)
        {
            // Fields are compared by their JSON text, so lists compare by content and order rather
            // than by reference: reordering Laws or Feeds counts as a change, while an unchanged
            // list built anew does not.
            if (JsonSerializer.Serialize(a) != JsonSerializer.Serialize(b))
                changed.Add(name);
        }

        Field("Tracker on", previous.Enabled, settings.Enabled);
        Field("Fetch time", previous.FetchAt, settings.FetchAt);
        Field("Weekly email on", previous.DigestEnabled, settings.DigestEnabled);
        Field("Weekly email day", previous.DigestDay, settings.DigestDay);
        Field("Weekly email time", previous.DigestAt, settings.DigestAt);
        Field("Send when empty", previous.SendWhenEmpty, settings.SendWhenEmpty);
        Field("wetten.overheid.nl", previous.WettenEnabled, settings.WettenEnabled);
        Field("belastingdienst.nl", previous.BelastingdienstEnabled, settings.BelastingdienstEnabled);
        Field("Laws", previous.Laws, settings.Laws);
        Field("Feeds", previous.Feeds, settings.Feeds);
        Field("Keyword rules", previous.KeywordRules, settings.KeywordRules);
        Field("Law rules", previous.LawRules, settings.LawRules);
        Field("Client rules", previous.ClientRules, settings.ClientRules);

        // The write is only staged on the context; nothing reaches the table until the caller runs
        // SaveChanges.
        await SetValueAsync(SettingsKey, JsonSerializer.Serialize(settings, Json), ct, userId);
        // BaseUrl is not in the diff, so a change to it alone returns an empty list although it is
        // still saved.
        return changed;
    }

    /// <summary>
    /// Null means no status row yet or an unreadable one; both read as a source never fetched.
    /// </summary>
    public async Task<LawWatchSourceStatus?> GetStatusAsync(string source, CancellationToken ct = default)
    {
        var json = await GetValueAsync(StatusKey(source), ct);
        return string.IsNullOrEmpty(json) ? null : TryRead<LawWatchSourceStatus>(json);
    }

    public Task SetStatusAsync(LawWatchSourceStatus status, CancellationToken ct = default) =>
        SetValueAsync(StatusKey(status.Source), JsonSerializer.Serialize(status, Json), ct);

    /// <summary>Whether <paramref name="managerId"/> opted out of the weekly email.</summary>
    public async Task<bool> IsOptedOutAsync(Guid managerId, CancellationToken ct = default) =>
        await GetValueAsync(OptOutKey(managerId), ct) == "true";

    /// <summary>Opt-out is sparse: present while on, removed when off.</summary>
    public Task SetOptOutAsync(Guid managerId, bool optOut, CancellationToken ct = default) =>
        SetValueAsync(OptOutKey(managerId), optOut ? "true" : null, ct);

    /// <summary>Stored instant (<see cref="DateTimeOffset"/> round-trip) or null.</summary>
    public async Task<DateTimeOffset?> GetTimeAsync(string key, CancellationToken ct = default) =>
        DateTimeOffset.TryParse(
            await GetValueAsync(key, ct),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind,
            out var at)
            ? at
            : null;

    /// <summary>
    /// The "O" round-trip format keeps the offset, and GetTimeAsync parses it back with
    /// RoundtripKind.
    /// </summary>
    public Task SetTimeAsync(string key, DateTimeOffset at, CancellationToken ct = default) =>
        SetValueAsync(key, at.ToString("O", System.Globalization.CultureInfo.InvariantCulture), ct);

    public async Task<string?> GetValueAsync(string key, CancellationToken ct = default)
    {
        // The staged local set wins so one staging pass sees its own writes
        // before SaveChanges; committed rows are the fallback.
        var local = db.Settings.Local.FirstOrDefault(s => s.Key == key);
        // A row staged for removal is still in Local, so its old value is returned until
        // SaveChanges.
        if (local is not null)
            return local.Value;
        // Key lookups expect at most one row per key; SingleOrDefaultAsync throws if a key is
        // duplicated.
        return await db.Settings.AsNoTracking()
            .Where(s => s.Key == key)
            .Select(s => s.Value)
            .SingleOrDefaultAsync(ct);
    }

    /// <summary>
    /// Upsert or delete a single setting row and stamp the audit columns.
    /// <paramref name="userId"/> is the editing manager, or null for system
    /// writes (statuses, timestamps); a null value removes the row.
    /// </summary>
    public async Task SetValueAsync(string key, string? value, CancellationToken ct = default, Guid? userId = null)
    {
        // Local first, then the database, so two writes to one key in one pass update the same
        // tracked row instead of adding a duplicate.
        var row = db.Settings.Local.FirstOrDefault(s => s.Key == key)
            ?? await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);

        if (row is null)
        {
            // Deleting a key that does not exist does nothing.
            if (value is null)
                return;
            row = new Setting { Key = key };
            db.Settings.Add(row);
        }
        else if (value is null)
        {
            // Removal returns early, so a deleted row gets no audit stamp.
            db.Settings.Remove(row);
            return;
        }

        row.Value = value;
        row.UpdatedAt = clock.GetUtcNow();
        // System writes pass no user, so the last editing manager stays recorded on the row.
        if (userId is not null)
            row.UpdatedByUserId = userId;
    }

    /// <summary>
    /// Returns null on malformed JSON so one bad status row does not break the status panel.
    /// </summary>
    private static T? TryRead<T>(string json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json, Json); }
        catch (JsonException) { return null; }
    }
}
