/*
 * Holds the RVO source's settings and status as compact JSON text in the shared
 * LawWatchSettingsStore, under fixed keys. GetAsync reads the settings row and falls back to a
 * fresh RvoSettings when the row is empty, the JSON literal null, or fails to parse. SaveAsync
 * first reads the current row through GetAsync, then compares each tracked field and writes the
 * new object, so the change list it returns describes the stored state before the write. Status is
 * read and written the same way, except that a missing or unreadable status yields null instead of
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Services.LawWatch;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CustomerPortal.Services.Rvo;

public sealed class RvoSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Property initialisers also act as defaults when stored JSON lacks a property, because
    /// deserialisation starts from a new instance; here that default is 04:00.
    /// </summary>
    public TimeOnly FetchAt { get; set; } = new(4, 0);
    public bool MailEnabled { get; set; } = true;
    public bool IncludeClosed { get; set; }
    /// <summary>
    /// Whether a blank region is accepted as a result.
    /// </summary>
    public bool IncludeGeneric { get; set; } = true;
    public int MinScore { get; set; } = DefaultMinScore;
    public int MaxPerCompany { get; set; } = DefaultMaxPerCompany;
    public int MaxAgeMonths { get; set; } = DefaultMaxAgeMonths;
    public string BaseUrl { get; set; }
    /// <summary>
    /// One rule per line: a code (a letter or two digits), a colon, then comma-separated labels,
    /// some ending in '*'.
    /// </summary>
    public string SectorRules { get; set; } = LawWatchSettings.Dedent(
        "A: Agrarische sector, Land- en tuinbouw, Landbouw*, Tuinbouw*, Veehouderij\n" +
        "02: Bosbouw en hout(bewerkings)industrie\n" +
        "03: Visserij\n" +
        "B: Energiesector, Grondstoffen\n" +
        "C: Industrie, Maakindustrie\n" +
        "10: Agrifood, Voedingsmiddelenindustrie\n" +
        "11: Agrifood, Voedingsmiddelenindustrie\n" +
        "16: Bosbouw en hout(bewerkings)industrie\n" +
        "20: Chemie\n" +
        "21: Life sciences en gezondheid, Biotechnologie\n" +
        "26: High tech systemen en materialen\n" +
        "D: Energiesector\n" +
        "E: Watersector, Circulaire economie\n" +
        "F: Bouw en infrastructuur\n" +
        "G: Handel, Detailhandel\n" +
        "H: Vervoer en logistiek\n" +
        "50: Maritiem, Watersector\n" +
        "51: Luchtvaart\n" +
        "I: Toerisme en recreatie, Horeca\n" +
        "J: ICT, Creatieve industrie\n" +
        "K: Financiële dienstverlening\n" +
        "L: Vastgoed, Bouw en infrastructuur\n" +
        "M: Zakelijke dienstverlening\n" +
        "72: Onderzoek en innovatie, Biotechnologie\n" +
        "N: Zakelijke dienstverlening\n" +
        "O: Overheid\n" +
        "P: Onderwijs\n" +
        "Q: Zorg, Life sciences en gezondheid\n" +
        "R: Creatieve industrie, Cultuur, Sport en recreatie\n" +
        "S: Overige dienstverlening\n" +
        "T: Overige dienstverlening\n" +
        "U: Internationaal");
    /// <summary>
    /// Each line is a label, a colon, then either 'all' or comma-separated prefixed conditions such
    /// as 'sbi:A' or 'legalform:Foundation'.
    /// </summary>
    public string TargetRules { get; set; } = LawWatchSettings.Dedent(
        "MKB (ook zzp): all\n" +
        "Ondernemer: all\n" +
        "Agrarisch ondernemer: sbi:A\n" +
        "Maatschappelijke organisatie: legalform:Foundation, legalform:Association");
    public string ExcludeKeywords { get; set; } = "";

    /// <summary>
    /// These are const so the property initialisers above can use them as defaults.
    /// </summary>
    public const int DefaultMinScore = 40;
    public const int DefaultMaxPerCompany = 5;
    public const int DefaultMaxAgeMonths = 24;
}

public class RvoSettingsStore(LawWatchSettingsStore values)
{
    /// <summary>
    /// These keys name rows in the shared store; only SettingsKey and StatusKey are read or written
    /// in this class.
    /// </summary>
    public const string SettingsKey = "Rvo:Settings";
    public const string StatusKey = "Rvo:Status";
    public const string LastFetchDayKey = "Rvo:LastFetchDay";
    public const string Source = "rvo.nl";
    public const string SampleKey = "Rvo:SampleRaw";

    public LawWatchSettingsStore Values { get; } = values;

    public async Task<RvoSettings> GetAsync(CancellationToken ct = default)
    {
        var raw = await Values.GetValueAsync(SettingsKey, ct);
        if (string.IsNullOrEmpty(raw))
        {
            return new RvoSettings();
        }

        try
        {
            // A row holding the JSON literal null deserialises to null, which also falls back to
            // defaults.
            return JsonSerializer.Deserialize<RvoSettings>(raw, Json) ?? new RvoSettings();
        }
        catch (JsonException)
        {
            // A corrupt row is not reported; it silently yields default settings.
            return new RvoSettings();
        }
    }

    /// <summary>
    /// Persists and returns the names of the settings that changed, compared against the stored
    /// row before the write.
    /// </summary>
    public async Task<List<string>> SaveAsync(RvoSettings settings, System.Guid? userId,
        CancellationToken ct = default)
    {
        // A missing or corrupt row compares as defaults, so a first save with MinScore 40 does not
        // list 'Minimum score'.
        var before = await GetAsync(ct);
        var changed = new List<string>();

        void Compare(string name, object a, object b)
        {
            // Compares serialised text with default options, so null and "" differ:
            // ExcludeKeywords going from null to "" counts as a change.
            if (JsonSerializer.Serialize(a) != JsonSerializer.Serialize(b))
                changed.Add(name);
        }

        Compare("Fetch on", before.Enabled, settings.Enabled);
        Compare("Fetch time", before.FetchAt, settings.FetchAt);
        Compare("In weekly email", before.MailEnabled, settings.MailEnabled);
        Compare("Include closed", before.IncludeClosed, settings.IncludeClosed);
        Compare("Include generic", before.IncludeGeneric, settings.IncludeGeneric);
        Compare("Minimum score", before.MinScore, settings.MinScore);
        Compare("Per company", before.MaxPerCompany, settings.MaxPerCompany);
        Compare("Maximum age", before.MaxAgeMonths, settings.MaxAgeMonths);
        Compare("Sector rules", before.SectorRules, settings.SectorRules);
        Compare("Target rules", before.TargetRules, settings.TargetRules);
        Compare("Exclude keywords", before.ExcludeKeywords, settings.ExcludeKeywords);

        // The write comes after every comparison; reading 'before' later would see the new row and
        // report no changes.
        await Values.SetValueAsync(SettingsKey,
            JsonSerializer.Serialize(settings, Json), ct, userId);
        return changed;
    }

    public async Task<LawWatchSourceStatus> GetStatusAsync(CancellationToken ct = default)
    {
        var raw = await Values.GetValueAsync(StatusKey, ct);
        if (string.IsNullOrEmpty(raw))
        {
            // Callers must handle null when no status has been stored yet.
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<LawWatchSourceStatus>(raw, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public Task SetStatusAsync(LawWatchSourceStatus status, CancellationToken ct = default)
    {
        // Status writes pass no user id, unlike SaveAsync.
        return Values.SetValueAsync(StatusKey, JsonSerializer.Serialize(status, Json), ct, null);
    }

    /// <summary>
    /// Shared by all reads and writes of stored rows; output stays on one line.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
}
