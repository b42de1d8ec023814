using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Uploads;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.BulkIntake;

// People chosen, owners confirmed and the split into piles.
public partial class BulkIntakeWizard
{
    // Staff add one file at a time; it is stored, hashed and queued for the reading.
    public async Task AddFileAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId,
        string fileName, Stream content, long length, CancellationToken ct = default)
    {
        var intake = await ReviewableAsync(viewer, userId, intakeId, ct);
        var name = FileChecks.CleanName(fileName);
        if (name is null || length <= 0)
            throw new BulkIntakeException(L["Choose a file."]);
        // The limit is 31457280 bytes (30 × 1024 × 1024); the declared length is checked, not the
        // bytes copied.
        if (length > 31457280)
            throw new BulkIntakeException(L["The file is larger than the limit of {0}.", UploadService.FormatSize(31457280)]);
        if (OfficeReading.IsOldFormat(name))
            throw new BulkIntakeException(L["Old Word/Excel format (.doc/.xls): open it in Word or Excel and save it as .docx/.xlsx"]);
        if (!TextExtractor.CanRead(name))
            throw new BulkIntakeException(L["The portal can't read this kind of file. Choose a PDF, a photo or a scan."]);
        var id = Guid.NewGuid();
        Directory.CreateDirectory(storage.FilesFolder(intakeId));
        await using (var target = File.Create(storage.ItemPath(intakeId, id)))
            await content.CopyToAsync(target, ct);
        // The hash is taken from the stored copy, after the stream is written, so the bytes hashed
        // are the bytes kept on disk.
        var bytes = await File.ReadAllBytesAsync(storage.ItemPath(intakeId, id), ct);
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
        // Sequence continues from the highest in this intake; an empty intake starts at 0 because
        // the null max becomes -1.
        var next = (await db.BulkIntakeItems.Where(i => i.BulkIntakeId == intakeId)
            .MaxAsync(i => (int?)i.Sequence, ct) ?? -1) + 1;
        var item = new BulkIntakeItem
        {
            Id = id, BulkIntakeId = intakeId, Path = "+/" + name,
            FileName = name, SizeBytes = length, Sha256 = hash, Sequence = next,
            Status = BulkItemStatus.Pending, Bucket = BulkBucket.Doubt,
        };
        // The same file offered twice: the second copy is deleted again and refused.
        var twin = await db.BulkIntakeItems.AsNoTracking()
            .FirstOrDefaultAsync(i => i.BulkIntakeId == intakeId && i.Sha256 == hash, ct);
        if (twin is not null)
        {
            // The stored copy is removed before the refusal, so a refused duplicate leaves no file
            // behind on disk.
            storage.DeleteItem(intakeId, id);
            throw new BulkIntakeException(L["This file is in the ZIP already ({0}).", twin.FileName]);
        }
        db.BulkIntakeItems.Add(item);
        var row = await db.BulkIntakes.SingleAsync(b => b.Id == intake.Id, ct);
        row.TotalItems = row.TotalItems + 1;
        row.Status = BulkIntakeStatus.Reading;
        row.UpdatedAt = clock.GetUtcNow();
        audit.Add("bulk_intake.file_added", intake.CustomerId, "BulkIntake", intakeId.ToString(),
            new { name, length });
        // The item, the counter, the status change and the audit entry are saved together in one
        // call.
        await db.SaveChangesAsync(ct);
        // The background reader is woken only after the save, so it finds the new item.
        signal.Wake();
    }

    // The people list of the intake.
    public Task<List<BulkPersonChip>> PersonsAsync(CustomerPortal.Data.BulkIntake intake, CancellationToken ct = default) =>
        LoadPersonsAsync(intake, false, ct);

    // The staff ticks who belongs to the company; one extra name may be written down under the list.
    public async Task<string> ChoosePersonsAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId,
        IReadOnlyCollection<Guid> chosen, string? extraName, bool remember = false,
        string? actor = null, CancellationToken ct = default)
    {
        await ReviewableAsync(viewer, userId, intakeId, ct);
        var rows = await db.BulkIntakePersons.Where(p => p.BulkIntakeId == intakeId).ToListAsync(ct);
        // What leaves the company's list: the files that sat with it move to Not needed.
        var dropped = new List<BulkIntakePerson>();
        // Merged and Reader rows are outside the staff's choice and keep their decision.
        foreach (var row in rows.Where(r => r.Decision is not (BulkPersonDecision.Merged or BulkPersonDecision.Reader)))
        {
            var selected = chosen.Contains(row.Id);
            // Only a row that was on the company's list and is now unticked counts as dropped; a
            // row already Not needed is not counted again.
            if (!selected && row.Decision != BulkPersonDecision.NotNeeded)
                dropped.Add(row);
            row.Decision = selected ? BulkPersonDecision.Chosen : BulkPersonDecision.NotNeeded;
        }
        var typed = extraName?.Trim();
        if (!string.IsNullOrEmpty(typed))
        {
            var key = BulkIntakeRules.NameKey(typed);
            // A name key shorter than three characters is refused as too thin to be a first name
            // and surname.
            if (key.Length < 3)
                throw new BulkIntakeException(L["Fill in a first name (or initial) and a surname."]);
            // A name already in the list is ticked instead of added twice.
            var exists = rows.FirstOrDefault(r => r.Key == key);
            if (exists is null)
                db.BulkIntakePersons.Add(new BulkIntakePerson
                {
                    Id = Guid.NewGuid(), BulkIntakeId = intakeId, Key = key,
                    Name = typed.Length <= 200 ? typed : typed[..200], Sources = L["Added by you"],
                    Decision = BulkPersonDecision.Chosen,
                });
            else if (exists.Decision is not (BulkPersonDecision.Merged or BulkPersonDecision.Reader))
            {
                exists.Decision = BulkPersonDecision.Chosen;
                // A typed name that ticks an existing row again takes that row off the dropped
                // list, so no Not-needed rule is saved for it.
                dropped.Remove(exists);
            }
        }
        // Decisions are saved before ReconcileNotNeededAsync, which reads the persons again from the
        // database.
        await db.SaveChangesAsync(ct);
        if (remember)
            foreach (var row in dropped)
                await rules.SaveAsync(BulkRuleKind.Person, row.Name, BulkBucket.NotNeeded,
                    actor: actor, ct: ct);
        // Files of people now unticked or ticked again are placed anew here.
        var moved = await ReconcileNotNeededAsync(intakeId, ct);
        var company = await db.BulkIntakePersons
            .CountAsync(p => p.BulkIntakeId == intakeId && p.Decision != BulkPersonDecision.NotNeeded, ct);
        return moved > 0
            ? L["{0} person(s) belong to the company. {1} file(s) of people not selected are skipped (Not needed); tick them again to bring the files back.", company, moved]
            : L["{0} person(s) belong to the company.", company];
    }

    // The people a file concerns: `null` for the company's own papers or when a name on it is
    // not in the list.
    public static IReadOnlyList<Guid>? PeopleOf(BulkIntakeItem item, IReadOnlyDictionary<string, Guid> rowsByKey,
        IReadOnlyDictionary<string, List<Guid>> rowsByFile, string companyName, string? companyKvk)
    {
        if (ConcernsCompany(item, companyName, companyKvk))
            return null;
        var found = new HashSet<Guid>();
        foreach (var name in NamesOf(item.Subject, item.PartnerHint))
        {
            // One name on the file that is not in the list makes the whole file wait (null) rather
            // than be placed with only part of its people.
            if (!rowsByKey.TryGetValue(BulkIntakeRules.NameKey(name), out var id))
                return null;
            found.Add(id);
        }
        // The persons whose sources name this file are its people too.
        if (rowsByFile.TryGetValue(item.FileName, out var byFile))
            found.UnionWith(byFile);
        // The ids are sorted so the same set of people always gives the same group key in
        // PeopleFilesAsync.
        return found.Count > 0 ? [.. found.Order()] : null;
    }

    public static bool ConcernsCompany(BulkIntakeItem item, string companyName, string? companyKvk)
    {
        if (item.DocumentType is "kvk-extract" or "ubo-extract" or "annual-accounts" or "vat-return"
            or "corporate-tax" or "shareholder-register" or "articles")
            return true;
        if (companyKvk is not null && item.KvkNumber == companyKvk)
            return true;
        // The company's name among the names read from the file or in its subject.
        var companyKey = CompanyKey(companyName);
        // A company key shorter than four characters is ignored, so a very short name does not
        // match almost every name read from a file.
        return companyKey.Length >= 4 && (
            BulkEvidence.Parse(item.Evidence).Names.Any(n => CompanyKey(n).Contains(companyKey, StringComparison.Ordinal))
            || CompanyKey(item.Subject).Contains(companyKey, StringComparison.Ordinal));
    }

    static string CompanyKey(string name) =>
        System.Text.RegularExpressions.Regex.Replace(BulkIntakeRules.Key(name), "( (b v|bv|n v|nv|v o f|vof|c v|cv))+$", "",
            System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1));

    // The files per group of people, and how many files wait because a person was not chosen.
    public async Task<BulkPeopleFiles> PeopleFilesAsync(CustomerPortal.Data.BulkIntake intake, CancellationToken ct = default)
    {
        var (items, rows, name, kvk) =
            await PeopleContextAsync(intake, ct);
        var (byKey, byFile) = PersonIndex(rows, items);
        return new BulkPeopleFiles(
            items.Where(i => !i.BucketByStaff && (i.Bucket != BulkBucket.NotNeeded || i.Reason == NotChosenReason))
                .Select(i => PeopleOf(i, byKey, byFile, name, kvk))
                .OfType<IReadOnlyList<Guid>>()
                .GroupBy(g => string.Join(',', g))
                .Select(g => (Group: g.First(), Count: g.Count())).ToList(),
            items.Count(i => i.Reason == NotChosenReason));
    }

    // The intake's files and people, with the company's name and KvK number.
    async Task<(List<BulkIntakeItem> Items, List<BulkIntakePerson> Rows, string Name, string? Kvk)> PeopleContextAsync(
        CustomerPortal.Data.BulkIntake intake, CancellationToken ct, bool track = false)
    {
        var items = await db.BulkIntakeItems.Where(i => i.BulkIntakeId == intake.Id)
            .TagWith("BulkIntakeWizard.PeopleContext")
            .ToListAsync(ct);
        var rows = await db.BulkIntakePersons.Where(p => p.BulkIntakeId == intake.Id).ToListAsync(ct);
        var company = intake.CustomerId is { } cid
            ? await db.Customers.AsNoTracking().Where(c => c.Id == cid)
                .Select(c => new { c.DisplayName, Kvk = c.Profile == null ? null : c.Profile.KvkNumber }).SingleOrDefaultAsync(ct)
            : null;
        return (items, rows, company?.DisplayName ?? "", company?.Kvk);
    }

    static (Dictionary<string, Guid> ByKey, Dictionary<string, List<Guid>> ByFile) PersonIndex(
        List<BulkIntakePerson> rows, List<BulkIntakeItem> items)
    {
        // Two rows with the same name key map to the first one's id, so a duplicate key never
        // throws here.
        var byKey = rows.GroupBy(r => r.Key).ToDictionary(g => g.Key, g => g.First().Id);
        // Only file names that occur once in the intake are indexed; a name shared by two files
        // could not tell which file a person's source line means, so such files get no people from
        // sources.
        var unique = items.GroupBy(i => i.FileName).Where(g => g.Count() == 1).Select(g => g.Key).ToHashSet();
        var byFile = new Dictionary<string, List<Guid>>();
        foreach (var row in rows)
            foreach (var (source, _) in SourcesOf(row.Sources).Where(s => unique.Contains(s.Source)))
                (byFile.TryGetValue(source, out var ids) ? ids : byFile[source] = []).Add(row.Id);
        return (byKey, byFile);
    }

    // The sources, one per line: the source first, the name in brackets at the end.
    public static IEnumerable<(string Source, string Name)> SourcesOf(string? sources)
    {
        foreach (var source in (sources ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var cut = source.LastIndexOf(" (", StringComparison.Ordinal);
            // A line without a " (" after its first character, or without a closing bracket, is
            // skipped.
            if (cut > 0 && source.EndsWith(')'))
                yield return (source[..cut], source[(cut + 2)..^1]);
        }
    }

    // Where a person's details come from: the file of the most telling kind among the person's sources.
    public static string? BirthSource(string? sources, IReadOnlyCollection<BulkFileKind> files, IStringLocalizer L)
    {
        var best = SourcesOf(sources).Where(s => s.Name != "Rekeninghouder of fiscale partner")
            .SelectMany(s => files.Where(f => f.FileName == s.Source))
            .OrderBy(f => Array.IndexOf(BirthKinds, f.Type) is var at && at < 0 ? BirthKinds.Length : at)
            .FirstOrDefault();
        return best is null ? L["from the files"]
            : L["from {0} ({1})", RecognitionView.TypeName(best.Type, L) + (best.Year is { } y ? " " + y : ""), best.FileName];
    }

    // Drops a chosen person from the list; the files are set aside again.
    public async Task<string> DropOwnerAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId, Guid rowId,
        CancellationToken ct = default)
    {
        await ReviewableAsync(viewer, userId, intakeId, ct);
        var row = await db.BulkIntakePersons.SingleOrDefaultAsync(
                p => p.Id == rowId && p.BulkIntakeId == intakeId && p.Decision == BulkPersonDecision.Chosen, ct)
            ?? throw new BulkIntakeException(L["Person not found."]);
        row.Decision = BulkPersonDecision.NotNeeded;
        // The decision is saved before ReconcileNotNeededAsync reads the persons again.
        await db.SaveChangesAsync(ct);
        // The count is the files moved on by this drop, taken from ReconcileNotNeededAsync.
        var moved = await ReconcileNotNeededAsync(intakeId, ct);
        return L["{0} is not needed. {1} file(s) of people not selected are skipped (Not needed).", row.Name, moved];
    }
}
