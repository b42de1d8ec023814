/*
 * Builds, checks and applies knowledge packs: exports recognition rows to a `.cpkennis` file and
 * imports such a file back into this database. `PlanExportAsync` walks every `KnowledgePart`,
 * filters rows by the user's choice, and turns them into JSON records with new file keys. It also
 * flags records that contain names of this portal's customers, persons and users. `ExportAsync`
 * writes that plan only when nothing blocks it. On import, `PlanImportAsync` matches each record
 * to local rows by natural key and labels it new, same, differing or refused, and `ApplyAsync`
 * then writes that plan in one transaction. Received uploads are parked as token-named temp files
 * between the planning and applying requests.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CustomerPortal.Services.Recognition.KnowledgePacks;

/// <summary>Export en import van het recognition-kennispakket.
/// De stukken staan vast in <see cref="KnowledgePart"/>; wat niet exportabel is (klantkoppelingen) zit niet
/// in het bestand, en het bestand draagt de portaalversie.</summary>
public class KnowledgePackService(AppDbContext db, AuditLog audit, TimeProvider clock, KnowledgePackFolders folders)
{
    private readonly AppDbContext db = db;
    private readonly AuditLog audit = audit;
    private readonly TimeProvider clock = clock;
    private readonly KnowledgePackFolders folders = folders;

    public const string ModuleCode = "recognition-packs";

    public Task<bool> AllowedAsync(CancellationToken ct = default) => Task.FromResult(true);

    /// <summary>
    /// Calendar date in UTC, used as the export date, the import date of marks and the fill-in
    /// value for empty timestamps.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);

    private IEntityType TypeOf(KnowledgePart part) => db.Model.FindEntityType(part.Entity)!;
    /// <summary>
    /// Reads the first primary-key property and casts it to `Guid`, so every knowledge entity needs
    /// a single `Guid` key.
    /// </summary>
    private static Guid IdOf(IEntityType type, object row) => (Guid)type.FindPrimaryKey()!.Properties[0].PropertyInfo!.GetValue(row)!;

    /// <summary>Sleutel waarmee een afzender kiesbaar wordt (zelfde combinatiesleutel als bulk intake).
    /// Leeg: geen afzender, geen keuze.</summary>
    public static string SenderKey(string? sender)
    {
        // The `s:` prefix separates sender keys from other choice keys; an empty combination key
        // yields "" so sender-less rows never appear as a choosable sender.
        var key = BulkIntakeRules.Key(sender);
        return string.IsNullOrEmpty(key) ? "" : "s:" + key;
    }

    /// <summary>Reken de export door zonder te schrijven. De records staan al in het exportformaat, precies
    /// zoals ze in het bestand komen. Rijen die klantgebonden of niet exportabel zijn, tellen als overgeslagen;
    /// records waarin namen van dit portaal voorkomen, worden als probleem gemeld.</summary>
    public async Task<ExportPlan> PlanExportAsync(ExportChoice choice, string? packName, CancellationToken ct = default)
    {
        var names = await NamesAsync(ct);
        var views = new List<ExportPartView>();
        var problems = new List<ExportProblem>();
        var records = new List<(string Part, IReadOnlyList<JsonObject> Rows)>();

        // Maps each local id to a fresh `Guid`, so the file never carries this portal's own keys.
        // Because `KnowledgePart.All` is processed in order and each part fills its keys before
        // writing, a record can only be translated against rows of its own part or of earlier
        // parts.
        var keys = new Dictionary<Guid, Guid>();
        var clientBound = 0;
        var dependent = 0;
        foreach (var part in KnowledgePart.All)
        {
            var type = TypeOf(part);
            var all = await part.Rows(db).AsNoTracking().ToListAsync(ct);
            // With no choice made (`Chosen` false) every part is on; otherwise only the named
            // parts are.
            var partOn = !choice.Chosen || choice.Parts.Contains(part.Name);

            var candidates = new List<(object Row, Guid Id, string Sender, string SenderKey, bool Going)>();
            foreach (var row in all)
            {
                // Rows that are client-bound or that the part marks as not exportable are counted
                // together in `clientBound` and never become candidates.
                if (KnowledgeRecords.IsClientBound(type, row) || !part.Exportable(row))
                {
                    clientBound++;
                    continue;
                }
                var id = IdOf(type, row);
                var sender = part.Sender(row);
                var senderKey = SenderKey(sender);
                // A row goes when its part is on and it has no sender, or no choice was made, or
                // its sender key was chosen; an item listed in `Off` is dropped regardless. For
                // example, with part on, sender chosen and its `ItemKey` in `Off`, `going` is
                // false.
                var going = partOn && (senderKey.Length == 0 || !choice.Chosen || choice.Senders.Contains(senderKey))
                    && !choice.Off.Contains(ItemKey(part, id));
                candidates.Add((row, id, sender, senderKey, going));
                if (going)
                {
                    // Keys are assigned for all going rows of the part before any of them is
                    // written, so records within one part can refer to each other.
                    keys[id] = Guid.NewGuid();
                }
            }

            var rows = new List<JsonObject>();
            foreach (var candidate in candidates.Where(c => c.Going))
            {
                var record = KnowledgeRecords.Write(type, candidate.Row, keys);
                if (record is null)
                {
                    // A row that cannot be written is removed from `keys`, so the map only holds
                    // rows that really reach the file, and the row counts as dependent.
                    keys.Remove(candidate.Id);
                    dependent++;
                    continue;
                }
                part.Export(candidate.Row, record);
                // Any portal name found in the finished record becomes a problem, and any problem
                // makes `ExportAsync` refuse to write.
                var scan = KnowledgeScan.Scan(record, names);
                if (scan.Count > 0)
                {
                    problems.Add(new ExportProblem(
                        ItemKey(part, candidate.Id), part, part.Label(candidate.Row), candidate.Sender, scan));
                }
                rows.Add(record);
            }
            records.Add((part.Name, rows));

            // Sender-less candidates are left out of the groups and reported as a separate count;
            // a group is shown as going when its part is on and at least one of its rows goes.
            var senderGroups = candidates.Where(c => c.SenderKey.Length > 0)
                .GroupBy(c => c.SenderKey)
                .Select(g => new ExportSender(g.Key, g.First().Sender, g.Count(), partOn && g.Any(c => c.Going)))
                .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            views.Add(new ExportPartView(
                part, partOn, candidates.Count, rows.Count, senderGroups,
                candidates.Count(c => c.SenderKey.Length == 0)));
        }

        if (!string.IsNullOrWhiteSpace(packName))
        {
            // The pack name itself is scanned too, and its problem is put first in the list.
            var nameScan = KnowledgeScan.Scan(new JsonObject { ["name"] = packName }, names);
            if (nameScan != null && nameScan.Count > 0)
            {
                problems.Insert(0, new ExportProblem("name", null, packName, null, nameScan));
            }
        }

        return new ExportPlan(views, problems, clientBound, dependent, records);
    }

    /// <summary>Sleutel van een item voor de zet "deze niet meenemen".</summary>
    public static string ItemKey(KnowledgePart part, Guid id) => part.Name + ":" + id.ToString("N");

    /// <summary>Schrijf het pakket; liever niets dan half: bij een blokkade of niets te exporteren ontbreekt het bestand.
    /// Geslaagde exports komen in het auditlog.</summary>
    public async Task<(byte[]? File, string FileName, ExportPlan Plan)> ExportAsync(
        ExportChoice choice, string? packName, CancellationToken ct = default)
    {
        var name = CleanName(packName);
        var plan = await PlanExportAsync(choice, name, ct);
        var fileName = FileNameFor(name);
        // Either condition returns no file but still returns the plan and file name, so the caller
        // can show why.
        if (plan.Problems.Count > 0 || plan.Going == 0)
        {
            return (null, fileName, plan);
        }

        var file = KnowledgePackFile.Write(name, Today, PortalVersion, plan.Records);
        // `Omitted` sums, over all parts, the candidates that were not written: deselected rows
        // plus rows that failed to write.
        audit.Add("recognition.knowledge_exported", null, "KnowledgePack", null, new
        {
            Records = plan.Records.ToDictionary(r => r.Part, r => r.Records.Count),
            Omitted = plan.Parts.Sum(p => p.Total - p.Going),
        });
        // Persists what `audit.Add` queued; this happens only after the file bytes are already
        // built.
        await db.SaveChangesAsync(ct);
        return (file, fileName, plan);
    }

    /// <summary>Naam opgeschoond: geen besturingstekens, hoogstens 60 tekens.</summary>
    public static string CleanName(string? name)
    {
        // Control characters are removed before trimming, for example "  Pakket\n A  " becomes
        // "Pakket A". Empty or whitespace input falls back to "Kennispakket".
        var clean = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (clean.Length == 0)
        {
            return "Kennispakket";
        }
        // The second `Trim` drops a trailing space left by the cut at 60 characters.
        return clean.Length > 60 ? clean.Substring(0, 60).Trim() : clean;
    }

    public static string FileNameFor(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        // Forbidden characters become '-', then leading and trailing spaces and dots are trimmed.
        // For example "a/b: c." becomes "a-b- c" and yields "a-b- c.cpkennis"; a name of only dots
        // falls back to "Kennispakket".
        var safe = new string(name.Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim(' ', '.');
        return (safe.Length == 0 ? "Kennispakket" : safe) + ".cpkennis";
    }

    // ---- Import -------------------------------------------------------------

    /// <summary>Versie van dit portaal, naar ieder bestand geschreven.</summary>
    public static string PortalVersion
        => typeof(KnowledgePackService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? typeof(KnowledgePackService).Assembly.GetName().Version?.ToString() ?? "unknown";

    /// <summary>Namen van klanten, personen, families, gebruikers en accountmanagers van dit portaal,
    /// genormaliseerd, zodat een pakket ze niet meeneemt.</summary>
    private async Task<IReadOnlyCollection<string>> NamesAsync(CancellationToken ct)
    {
        var all = new List<string>();
        all.AddRange(await db.Customers.AsNoTracking().Select(c => c.DisplayName).ToListAsync(ct));
        all.AddRange(await db.Persons.AsNoTracking().Select(p => p.DisplayName).ToListAsync(ct));
        all.AddRange(await db.Families.AsNoTracking().Select(f => f.Name).ToListAsync(ct));
        all.AddRange(await db.Users.AsNoTracking().Select(u => u.DisplayName).ToListAsync(ct));
        all.AddRange(await db.AccountManagers.AsNoTracking().Select(m => m.DisplayName).ToListAsync(ct));
        // `OfType<string>` drops names for which `NameKey` returned null, and the set compares
        // normalized keys ordinally.
        return all.Select(KnowledgeScan.NameKey).OfType<string>().ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>De inhoud van een pakket op deze database toetsen, zonder te schrijven: per item nieuw,
    /// gelijk, afwijkend of geweigerd (onleesbaar, ontbrekende koppeling, klantgebonden, ongeldig of dubbel).</summary>
    public async Task<ImportPlan> PlanImportAsync(KnowledgePack pack, CancellationToken ct = default)
    {
        // Bestandssleutel → sleutel van het object bij dit portaal.
        var keys = new Dictionary<Guid, Guid>();
        // Eigen sleutels van dit portaal op zichzelf, voor de vergelijking.
        var identity = new Dictionary<Guid, Guid>();
        var items = new List<ImportItem>();
        // Midnight UTC of today, written into imported timestamps that arrive empty.
        var now = new DateTimeOffset(Today.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);

        foreach (var part in KnowledgePart.All.Where(p => pack.Records.ContainsKey(p.Name)))
        {
            var type = TypeOf(part);

            var local = new Dictionary<string, object>(StringComparer.Ordinal); // sleutel → eerste rij
            var existing = await part.Rows(db).AsNoTracking().ToListAsync(ct);
            foreach (var row in existing)
            {
                // Maps each local id to itself, so `AsInPack` can serialize an existing row with
                // its own ids. Its references then match imported rows, whose references were
                // translated to local ids via `keys`.
                identity[IdOf(type, row)] = IdOf(type, row);
            }
            foreach (var row in existing)
            {
                // `TryAdd` keeps only the first local row for a natural key, so later local
                // duplicates are never matched.
                local.TryAdd(part.NaturalKey(row), row);
            }
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);

            foreach (var record in pack.Records[part.Name])
            {
                // A missing, non-string or non-"N" key, or a file key already used earlier in the
                // pack (in any part), makes the record unreadable.
                if (record["key"] is not JsonValue keyValue || !keyValue.TryGetValue<string>(out var key) || !Guid.TryParseExact(key, "N", out var fileId) || keys.ContainsKey(fileId))
                {
                    items.Add(new ImportItem(part, "?", ImportState.Refused, null, null, "unreadable"));
                    continue;
                }

                var row = KnowledgeRecords.Read(type, record, keys, out var failure);
                if (row is null)
                {
                    items.Add(new ImportItem(part, LabelOf(record), ImportState.Refused, null, null,
                        (failure ?? "").StartsWith("value:Key", StringComparison.Ordinal) ? "missing_link" : "unreadable"));
                    continue;
                }
                if (KnowledgeRecords.IsClientBound(type, row))
                {
                    items.Add(new ImportItem(part, part.Label(row), ImportState.Refused, null, null, "client_bound"));
                    continue;
                }
                // Every `DateTimeOffset` property still at its default gets today's date, so
                // imported rows do not carry an empty timestamp.
                foreach (var p in type.GetProperties().Where(p => p.ClrType == typeof(DateTimeOffset)))
                {
                    if ((DateTimeOffset)p.PropertyInfo!.GetValue(row)! == default)
                    {
                        p.PropertyInfo.SetValue(row, now);
                    }
                }
                var refusal = part.Check(row);
                if (refusal != null)
                {
                    items.Add(new ImportItem(part, part.Label(row), ImportState.Refused, null, null, refusal));
                    continue;
                }

                var naturalKey = part.NaturalKey(row);
                // Within one part of the pack, only the first record per natural key is used;
                // later ones are refused as duplicates.
                if (!seenKeys.Add(naturalKey))
                {
                    items.Add(new ImportItem(part, part.Label(row), ImportState.Refused, null, null, "duplicate"));
                    continue;
                }

                if (local.TryGetValue(naturalKey, out var existingRow))
                {
                    var localId = IdOf(type, existingRow);
                    // The file key now points to the existing local row, so later records
                    // referring to it link to that row rather than to the imported copy.
                    keys[fileId] = localId;
                    // The local row is compared after a round trip through the pack format, so
                    // fields the format does not carry do not make it look different.
                    var sameContent = KnowledgeRecords.Same(type, row, AsInPack(part, type, existingRow, identity));
                    items.Add(new ImportItem(part, part.Label(row),
                        sameContent ? ImportState.Same : ImportState.Differs, row, localId, null));
                }
                else
                {
                    // A new record keeps the id `Read` gave it, and later references resolve to
                    // that id.
                    keys[fileId] = IdOf(type, row);
                    items.Add(new ImportItem(part, part.Label(row), ImportState.New, row, null, null));
                }
            }
        }

        // Part names in the file that this portal does not know are listed separately, in ordinal
        // order, and are not imported.
        var unknown = pack.Records.Keys.Where(k => KnowledgePart.Find(k) is null).Order(StringComparer.Ordinal).ToList();
        return new ImportPlan(pack, items, unknown);
    }

    /// <summary>Het bestaande object zoals het uit een pakket zou terugkomen, voor een eerlijke vergelijking;
    /// lukt dat niet, dan het object zelf.</summary>
    private static object AsInPack(KnowledgePart part, IEntityType type, object row, IReadOnlyDictionary<Guid, Guid> identity)
    {
        // Written with the identity map, so references stay this portal's own ids.
        var record = KnowledgeRecords.Write(type, row, identity);
        if (record is null)
        {
            return row;
        }
        part.Export(row, record);
        // Serializing to text and parsing again gives `Read` a separate JSON tree, as an imported
        // record would.
        var clone = KnowledgeRecords.Read(type, (JsonObject)System.Text.Json.Nodes.JsonNode.Parse(record.ToJsonString())!, identity, out _);
        if (clone is null)
        {
            return row;
        }
        part.Check(clone);
        return clone;
    }

    /// <summary>Voer het plan door in één transactie en leg per toegevoegd of overschreven item vast uit welk pakket het kwam.</summary>
    public async Task<ImportResult> ApplyAsync(ImportPlan plan, bool overwrite, CancellationToken ct = default)
    {
        var today = Today;
        var added = 0;
        var overwritten = 0;
        var kept = 0;

        // All adds, overwrites, marks and the audit entry share this transaction; if anything
        // throws before `CommitAsync`, disposing the transaction leaves nothing committed.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var marks = new List<(KnowledgePart Part, Guid Id)>();
        foreach (var item in plan.Items)
        {
            var type = TypeOf(item.Part);
            switch (item.State)
            {
                case ImportState.New:
                    db.Add(item.Row!);
                    marks.Add((item.Part, IdOf(type, item.Row!)));
                    added++;
                    break;
                case ImportState.Differs:
                    if (overwrite)
                    {
                        // The target is fetched again because the plan may be older than the data;
                        // if the row is gone, the item is neither overwritten nor counted.
                        var existing = await db.FindAsync(item.Part.Entity, [item.ExistingId!.Value], ct);
                        if (existing != null)
                        {
                            item.Part.Overwrite(type, item.Row!, existing);
                            marks.Add((item.Part, item.ExistingId!.Value));
                            overwritten++;
                        }
                    }
                    else
                    {
                        kept++;
                    }
                    break;
                // `Same` and `Refused` items write nothing here; they are only counted for the
                // result and the audit.
                default:
                    break;
            }
        }

        // Pack names longer than 100 characters are cut to the first 100 before being stored on
        // the marks.
        var packName = plan.Pack.Name.Length <= 100 ? plan.Pack.Name : plan.Pack.Name[..100];
        foreach (var (part, id) in marks)
        {
            // An existing mark for the same part and record is updated rather than duplicated, so
            // it always names the last pack that touched the record.
            var mark = await db.KnowledgePackMarks.SingleOrDefaultAsync(m => m.Part == part.Name && m.RecordId == id, ct);
            if (mark is null)
            {
                mark = new KnowledgePackMark { Id = Guid.NewGuid(), Part = part.Name, RecordId = id };
                db.KnowledgePackMarks.Add(mark);
            }
            mark.PackName = packName;
            mark.PackDate = plan.Pack.Created;
            mark.ImportedOn = today;
        }

        var same = plan.Items.Count(i => i.State == ImportState.Same);
        var refused = plan.Items.Count(i => i.State == ImportState.Refused);

        // The per-part counts follow the plan states, so a `Differs` item whose target row was not
        // found is counted here with `overwrite` but not in `Overwritten`.
        audit.Add(
            "recognition.knowledge_imported",
            null,
            "KnowledgePack",
            null,
            new
            {
                Mode = overwrite ? "overwrite" : "add",
                Added = added,
                Overwritten = overwritten,
                Kept = kept,
                Same = same,
                Refused = refused,
                Parts = KnowledgePart.All.Where(p => plan.Items.Any(i => i.Part == p))
                    .ToDictionary(p => p.Name, p => plan.Items.Count(i => i.Part == p
                        && (i.State == ImportState.New || overwrite && i.State == ImportState.Differs))),
            }
        );
        // Changes are saved before the commit; saving after committing would write outside the
        // transaction.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new ImportResult(added, overwritten, kept, same, refused);
    }

    /// <summary>De pakketmarkeringen van een stuk, per record.</summary>
    public async Task<Dictionary<Guid, KnowledgePackMark>> MarksAsync(string part, CancellationToken ct = default)
        => (await db.KnowledgePackMarks.AsNoTracking().Where(m => m.Part == part).ToListAsync(ct))
            .DistinctBy(m => m.RecordId).ToDictionary(m => m.RecordId);

    // ---- Ontvangen bestanden ------------------------------------------------

    /// <summary>Zet een ontvangen bestand tijdelijk klaar en geef het token terug; klaargezette bestanden
    /// ouder dan een dag gaan weg.</summary>
    public async Task<string> KeepAsync(byte[] content, CancellationToken ct = default)
    {
        // The folder is created on first use. Old temp files are removed on each new upload,
        // compared by last write time against the injected clock.
        Directory.CreateDirectory(folders.Received);
        foreach (var file in Directory.EnumerateFiles(folders.Received, "*.tmp"))
        {
            if (File.GetLastWriteTimeUtc(file) < clock.GetUtcNow().UtcDateTime.AddDays(-1))
            {
                TryDelete(file);
            }
        }
        // The token is 32 hex digits and serves both as the handle returned to the client and as
        // the file name.
        var token = Guid.NewGuid().ToString("N");
        await File.WriteAllBytesAsync(Path.Combine(folders.Received, token + ".tmp"), content, ct);
        return token;
    }

    /// <summary>Het ontvangen bestand bij dit token, zolang het er nog is en niet groter dan 10 MB.</summary>
    public async Task<byte[]?> ReceivedAsync(string? token, CancellationToken ct = default)
    {
        // Only a strict "N"-format `Guid` is accepted, so a token can only name a `.tmp` file
        // directly inside the received folder.
        if (token is null || !Guid.TryParseExact(token, "N", out _))
        {
            return null;
        }
        var path = Path.Combine(folders.Received, token + ".tmp");
        // 10485760 bytes is 10 × 1024 × 1024, the 10 MB limit; a larger or missing file yields
        // null.
        return File.Exists(path) && new FileInfo(path).Length <= 10485760L
            ? await File.ReadAllBytesAsync(path, ct) : null;
    }

    /// <summary>
    /// Deletes the parked file for a valid token; invalid tokens and failed deletes are ignored.
    /// </summary>
    public void Forget(string? token)
    {
        if (token is not null && Guid.TryParseExact(token, "N", out _))
        {
            TryDelete(Path.Combine(folders.Received, token + ".tmp"));
        }
    }

    // ---- Meegeleverde pakketten ---------------------------------------------

    /// <summary>Bestandsnamen van de meegeleverde <c>.cpkennis</c>-pakketten.</summary>
    public IReadOnlyList<string> StarterPacks()
        => Directory.Exists(folders.Starter)
            ? Directory.EnumerateFiles(folders.Starter, "*.cpkennis").Select(Path.GetFileName).OfType<string>()
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();

    /// <summary>
    /// Only a name that appears, matched ordinally, in the listing of the starter folder is opened,
    /// so the name cannot reach files outside it or with another extension.
    /// </summary>
    public async Task<byte[]?> StarterPackAsync(string fileName, CancellationToken ct = default)
    {
        var hit = StarterPacks().FirstOrDefault(f => string.Equals(f, fileName, StringComparison.Ordinal));
        if (hit is null)
        {
            return null;
        }
        var path = Path.Combine(folders.Starter, hit);
        return new FileInfo(path).Length <= 10485760L
            ? await File.ReadAllBytesAsync(path, ct) : null;
    }

    // ---- Voorbeelden --------------------------------------------------------

    public Task<bool> HasExamplesAsync(CancellationToken ct = default)
        => db.TrainingDocuments.AnyAsync(t => t.Status == TrainingStatus.Example, ct);

    // ---- Hulp ---------------------------------------------------------------

    private static string LabelOf(JsonObject record)
        => record["Name"] is JsonValue name && name.TryGetValue<string>(out var s) ? s
            : record["Label"] is JsonValue label && label.TryGetValue<string>(out var l) ? l : "?";

    /// <summary>
    /// IO and access errors are swallowed, so a locked file simply stays until a later cleanup
    /// tries again.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Invariant culture keeps the date text the same regardless of server locale, for example
    /// 2024-03-05 as "2024-03-05".
    /// </summary>
    public static string DateText(DateOnly date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
