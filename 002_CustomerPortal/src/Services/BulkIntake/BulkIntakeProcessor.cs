using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.VirusScan;
using CustomerPortal.Services.Uploads;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Takes intakes apart and reads them, one small step at a time. Every action saves as it
/// goes, so a container restart loses nothing: the next time the hosted service runs, it
/// finds the intake where it stopped and picks it up again. Files are filed only after their
/// owner has approved the intake, and what is no longer needed is deleted only then.
/// </summary>
public partial class BulkIntakeProcessor
{
    private readonly AppDbContext db;
    private readonly BulkIntakeStorage storage;
    private readonly BulkIntakeSettingsStore settingsStore;
    private readonly StaffUploadService staffUploads;
    private readonly AuditLog audit;
    private readonly BrandingCache branding;
    private readonly LanguageSettings languages;
    private readonly IOptions<PortalOptions> options;
    private readonly TimeProvider clock;
    private readonly IStringLocalizer<SharedResource> L;
    private readonly ILogger<BulkIntakeProcessor> logger;
    private readonly IServiceScopeFactory scopes;
    private readonly RecognitionWorker recognitionWorker;
    private readonly RecognitionSignal recognitionSignal;
    private readonly PreReadStore preReads;
    private readonly UploadScan scan;

    /// <param name="recognitionWorker">Recognises a filed file from the reading the intake
    /// already did, where that reading is still valid.</param>
    /// <param name="recognitionSignal">Woken when a filed file is left to the recognition
    /// queue.</param>
    /// <param name="preReads">What the intake's own reading left behind for each file.</param>
    public BulkIntakeProcessor(AppDbContext db, BulkIntakeStorage storage, BulkIntakeSettingsStore settingsStore, StaffUploadService staffUploads, AuditLog audit, BrandingCache branding, LanguageSettings languages, IOptions<PortalOptions> options, TimeProvider clock, IStringLocalizer<SharedResource> L, ILogger<BulkIntakeProcessor> logger, IServiceScopeFactory scopes, RecognitionWorker recognitionWorker, RecognitionSignal recognitionSignal, PreReadStore preReads, UploadScan scan)
    {
        this.db = db;
        this.storage = storage;
        this.settingsStore = settingsStore;
        this.staffUploads = staffUploads;
        this.audit = audit;
        this.branding = branding;
        this.languages = languages;
        this.options = options;
        this.clock = clock;
        this.L = L;
        this.logger = logger;
        this.scopes = scopes;
        this.recognitionWorker = recognitionWorker;
        this.recognitionSignal = recognitionSignal;
        this.preReads = preReads;
        this.scan = scan;
    }

    /// <summary>Runs until every active intake is finished, or stops on cancellation.</summary>
    public async Task<int> RunAsync(CancellationToken ct = default)
    {
        var steps = 0;
        // Each true result is one step done. The count is returned only for the caller's
        // information.
        while (await StepAsync(ct))
        {
            steps++;
        }

        return steps;
    }

    /// <summary>Does one small thing and returns, so the host need not run for minutes at a
    /// time. Returns false when there is nothing left to do.</summary>
    public async Task<bool> StepAsync(CancellationToken ct = default)
    {
        // Runs at every step, even when no intake is active, so overdue marking needs no separate
        // timer.
        await FlagOverdueAsync(ct);
        // Nothing may carry over from one intake into the next.
        db.ChangeTracker.Clear();
        var intake = await db.BulkIntakes
            .Where(b => b.Status == BulkIntakeStatus.Queued
                     || b.Status == BulkIntakeStatus.Unpacking
                     || b.Status == BulkIntakeStatus.Reading
                     || b.Status == BulkIntakeStatus.Approving)
            // Approving first, because the owner is waiting: an intake that is otherwise
            // filed away by now must not stand in the queue behind ones that are not done.
            .OrderBy(b => b.Status == BulkIntakeStatus.Approving ? 0 : 1)
            .ThenBy(b => b.CreatedAt)
            .FirstOrDefaultAsync(ct);
        if (intake is null)
        {
            return false;
        }
        // The query only returns these four statuses, so no other case can arrive here.
        switch (intake.Status)
        {
            case BulkIntakeStatus.Queued:
            case BulkIntakeStatus.Unpacking:
                await UnpackAsync(intake, ct);
                break;
            case BulkIntakeStatus.Reading:
                await ReadNextAsync(intake, ct);
                break;
            case BulkIntakeStatus.Approving:
                await ApproveNextAsync(intake, ct);
                break;
        }

        return true;
    }

    /// <summary>
    /// Marks intakes that have waited too long for review. Nothing is deleted; the owner can
    /// come back at any time.
    /// </summary>
    private async Task FlagOverdueAsync(CancellationToken ct)
    {
        // An intake becomes overdue once ReadyAt is more than ReviewDeadline ago. OverdueSince is
        // set only once, because already-flagged rows are excluded.
        var cutoff = clock.GetUtcNow() - BulkIntakeService.ReviewDeadline;
        var now = clock.GetUtcNow();
        await db.BulkIntakes
            .Where(b => b.Status == BulkIntakeStatus.ReadyForReview && b.OverdueSince == null
                     && b.ReadyAt != null && b.ReadyAt < cutoff)
            .ExecuteUpdateAsync(s => s.SetProperty(b => b.OverdueSince, now), ct);
    }

    private async Task UnpackAsync(Data.BulkIntake intake, CancellationToken ct)
    {
        // Items left by an earlier, interrupted attempt are removed first.
        await db.BulkIntakeItems.Where(i => i.BulkIntakeId == intake.Id).ExecuteDeleteAsync(ct);

        var zip = storage.ZipPath(intake.Id);
        var folder = storage.FilesFolder(intake.Id);
        // A restart may find a half-unpacked folder; it is thrown away and begun again,
        // provided the ZIP itself is still there.
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }
        // Unpacking is saved before the scan and the unpack. A restart then comes back through the
        // Queued/Unpacking case and starts this method over from the top.
        intake.Status = BulkIntakeStatus.Unpacking;
        intake.UpdatedAt = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);

        // The ZIP is checked whole before one file of it is done anything with, for the same
        // reason a single file is: the scanner must see its bytes as they came in.
        var wholeZip = await scan.CheckFileAsync(
            storage.ZipPath(intake.Id),
            new ScanSubject("zip_intake", intake.FileName, intake.CustomerId,
                intake.CreatedByUserId, intake.CreatedByName), ct);
        if (!wholeZip.Allowed)
        {
            await RejectAsync(intake, wholeZip.Code!, ct);
            return;
        }

        List<BulkZipEntry> entries;
        try
        {
            // The predicate gets the size an entry needs and allows the write only if 64 MiB would
            // still be free afterwards. For example, a 10 MiB entry needs more than 74 MiB free on
            // the storage volume.
            entries = BulkZip.Unpack(zip, folder, free => storage.FreeBytes() > free + 64L * 1024 * 1024,
                ct);
        }
        catch (BulkZipRejectedException ex)
        {
            await RejectAsync(intake, ex.Code, ct);
            return;
        }
        catch (IOException ex)
        {
            // A ZIP that says it is one but is not, or a transfer cut off part way through.
            logger.LogWarning("Bulk intake {Id} could not be unpacked: {Message}",
                intake.Id, ex.Message);
            await RejectAsync(intake, "not_a_zip", ct);
            return;
        }

        // The first copy of each file is the one that is filed; later copies are set aside.
        var firstSeen = new Dictionary<string, Guid>(StringComparer.Ordinal);
        var sequence = 0;
        foreach (var entry in entries)
        {
            // Every item starts as Pending in the Doubt bucket. Only the unique, written files
            // keep those values for ReadNextAsync.
            var item = new BulkIntakeItem
            {
                Id = entry.Id,
                BulkIntakeId = intake.Id,
                Path = entry.Path,
                FileName = entry.FileName,
                SizeBytes = entry.Size,
                Sha256 = entry.Sha256,
                Sequence = sequence++,
                Status = BulkItemStatus.Pending,
                Bucket = BulkBucket.Doubt
            };
            if (!entry.Written)
            {
                item.Status = BulkItemStatus.Read;
                item.Bucket = BulkBucket.NotNeeded;
                item.Reason = entry.SkipReason ?? "unreadable_entry";
            }
            else if (firstSeen.TryGetValue(entry.Sha256, out var first))
            {
                item.Status = BulkItemStatus.Read;
                item.Bucket = BulkBucket.NotNeeded;
                item.Reason = "duplicate";
                item.DuplicateOfId = first;
                // Only the bytes of the later copy are removed. DuplicateOfId still points at the
                // copy that will be read and filed.
                storage.DeleteItem(intake.Id, entry.Id);
            }
            else
            {
                firstSeen[entry.Sha256] = entry.Id;
            }
            db.BulkIntakeItems.Add(item);
        }

        // Local still holds the items added above, none of them saved yet. Pending ones are
        // exactly the first copies that were written.
        var unique = db.BulkIntakeItems.Local
            .Where(i => i.BulkIntakeId == intake.Id && i.Status == BulkItemStatus.Pending).ToList();

        // Each file is checked as it comes out of the archive, not once for all of them: a
        // virus found in one page is that page's, not a reason to refuse the good ones with it.
        var batch = await scan.CheckFolderAsync(folder,
            unique.Select(i => (storage.ItemPath(intake.Id, i.Id),
                new ScanSubject("zip_intake", i.FileName, intake.CustomerId,
                    intake.CreatedByUserId, intake.CreatedByName))).ToList(), ct);
        // A refusal of the folder as a whole rejects the entire intake, unlike the per-file
        // infections handled below.
        if (batch.RefusedAll is { } refused)
        {
            await RejectAsync(intake, refused.Code, ct);
            return;
        }
        foreach (var item in unique.Where(i => batch.Infected.Contains(
                     storage.ItemPath(intake.Id, i.Id))))
        {
            item.Status = BulkItemStatus.Read;
            item.Bucket = BulkBucket.NotNeeded;
            item.Reason = "virus_found";
            // ApproveNextAsync only picks items whose Sha256 is not "". Clearing it keeps this
            // item out of filing even if its bucket is changed later.
            item.Sha256 = "";
            // The file must not stand in for a clean one: remove it from the register the
            // duplicate check consults, and delete its bytes.
            firstSeen.Remove(firstSeen.Single(p => p.Value == item.Id).Key);
            storage.DeleteItem(intake.Id, item.Id);
        }

        intake.TotalItems = entries.Count;
        // Only the first copy of each clean, written file is left in firstSeen and still has to be
        // read. Everything else already counts as processed. For example, 10 entries with 1
        // unreadable, 2 duplicates and 1 infected leave 6 in firstSeen, so 4 are processed.
        intake.ProcessedItems = entries.Count - firstSeen.Count;
        intake.Status = BulkIntakeStatus.Reading;
        intake.UpdatedAt = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);
        // The ZIP file itself is not needed again.
        File.Delete(storage.ZipPath(intake.Id));
    }

    /// <summary>Rejects an intake that cannot be unpacked or did not pass the scan: its items
    /// and files are removed. The owner may send it again.</summary>
    private async Task RejectAsync(Data.BulkIntake intake, string code, CancellationToken ct)
    {
        await db.BulkIntakeItems.Where(i => i.BulkIntakeId == intake.Id).ExecuteDeleteAsync(ct);
        intake.Status = BulkIntakeStatus.Rejected;
        intake.ErrorCode = code;
        intake.UpdatedAt = clock.GetUtcNow();
        intake.FinishedAt = intake.UpdatedAt;
        audit.Add("bulk_intake.rejected", intake.CustomerId, "BulkIntake", intake.Id.ToString(),
            new { name = intake.FileName, reason = code });
        await db.SaveChangesAsync(ct);
        // Files are removed only after the Rejected status is saved.
        storage.DeleteFolder(intake.Id);
    }

    private async Task ReadNextAsync(Data.BulkIntake intake, CancellationToken ct)
    {
        var settings = await settingsStore.GetAsync(ct);
        // Several at a time; only this method saves what was read.
        var parallel = settings.EffectiveParallelReads;
        // At most `parallel` pending items are taken, in Sequence order. A fresh batch is fetched
        // on the next step.
        var batch = await db.BulkIntakeItems
            .Where(i => i.BulkIntakeId == intake.Id && i.Status == BulkItemStatus.Pending)
            .OrderBy(i => i.Sequence)
            .Take(parallel)
            .ToListAsync(ct);
        if (batch.Count == 0)
        {
            await FinishReadingAsync(intake, ct);
            return;
        }

        // The names this company is expected to recognise are the same for every file of the
        // batch, so they are worked out once.
        var names = await OwnerNamesAsync(intake.CustomerId, ct);
        // The stamp records which recognition rules the reading was made under.
        // RecogniseFiledAsync later compares it to decide whether the reading can be reused.
        var stamp = await RecognitionRulesStamp.ComputeAsync(db, ct);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var gate = new SemaphoreSlim(parallel);
        var reads = batch
            .Select(i => (i.Id, i.FileName, i.SizeBytes))
            .Select(file => Task.Run(async () =>
            {
                await gate.WaitAsync(stop.Token);
                try
                {
                    return await ReadOneAsync(intake.Id, intake.CustomerId, file.Id, file.FileName,
                        file.SizeBytes, settings, names, stop.Token, stamp);
                }
                finally
                {
                    gate.Release();
                }
            }, stop.Token))
            .ToList();
        try
        {
            // Saved in the order the work went out, not the order the readings happened to
            // come back in.
            for (var n = 0; n < batch.Count; n++)
            {
                // A failed or cancelled read throws here. Items saved before it stay saved; the
                // rest stay Pending for a later step.
                var (verdict, status, extras) = await reads[n];
                await SaveReadAsync(intake, batch[n], verdict, status, ct, extras);
            }
        }
        finally
        {
            // Whatever is still running is stopped rather than left behind.
            await stop.CancelAsync();
            try
            {
                await Task.WhenAll(reads);
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Reads one file in its own scope, so that several run side by side: the checks on name and
    /// size first, then the text and its analysis. The text is kept beside the file for the
    /// recognition after filing. A file that can't be read is a doubt, marked failed.
    /// </summary>
    private async Task<(BulkVerdict, BulkItemStatus, BulkReadExtras)> ReadOneAsync(Guid intakeId, Guid? customerId,
        Guid itemId, string fileName, long size, BulkIntakeSettings settings, IReadOnlyCollection<string> names,
        CancellationToken ct, string stamp)
    {
        if (BulkClassifier.PreFilter(fileName, size) is { } early)
            return (early, BulkItemStatus.Read, BulkReadExtras.None);
        var path = storage.ItemPath(intakeId, itemId);
        try
        {
            var content = await File.ReadAllBytesAsync(path, ct);
            using var scope = scopes.CreateScope();
            var analyser = scope.ServiceProvider.GetRequiredService<RecognitionAnalyzer>();
            var analysis = await analyser.AnalyseAsync(fileName, content, customerId, null, ct);
            preReads.Save(path, new PreRead(analysis.Extracted, stamp));
            return (BulkClassifier.Decide(fileName, analysis, settings, names), BulkItemStatus.Read,
                new BulkReadExtras(analysis.Learned?.Template.Id, BulkIntakeRules.TextWords(analysis.Extracted.Text)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Reading bulk intake file {ItemId} failed.", itemId);
            return (new BulkVerdict(BulkBucket.Doubt, "unreadable"), BulkItemStatus.Failed, BulkReadExtras.None);
        }
    }

    /// <summary>
    /// Saves one file's verdict and lets the rules that follow override the model.
    /// </summary>
    private async Task SaveReadAsync(
        Data.BulkIntake intake,
        BulkIntakeItem item,
        BulkVerdict verdict,
        BulkItemStatus status,
        CancellationToken ct,
        BulkReadExtras? extras = null)
    {
        item.Status = status;
        item.Bucket = verdict.Bucket;
        item.Reason = verdict.Reason;
        item.KvkNumber = verdict.KvkNumber;
        item.Sender = verdict.Sender;
        item.Subject = verdict.Subject;
        item.DocumentType = verdict.Type;
        item.Confidence = verdict.Confidence;
        item.Year = verdict.Year;
        item.PartnerHint = verdict.PartnerHint;
        item.EmployeeKey = verdict.EmployeeKey;
        item.Evidence = verdict.Evidence;
        item.TemplateId = extras?.TemplateId;
        item.ReadAt = clock.GetUtcNow();
        // The rules are loaded again for every item. The TimesApplied increment below is saved by
        // the same SaveChangesAsync as the item.
        var recognitionRules = await db.BulkIntakeRules.ToListAsync(ct);
        var applied = BulkIntakeRules.Apply(item, recognitionRules, extras?.Words);
        if (applied is { } outcome)
        {
            item.Bucket = outcome.Bucket;
            item.Reason = outcome.Reason;
            outcome.Rule.TimesApplied++;
        }
        // Runs before the save, so the item, its rule counts and the persons it names are stored
        // together.
        await SuggestPersonsAsync(intake.Id, item, verdict, recognitionRules, ct);
        intake.ProcessedItems++;
        intake.UpdatedAt = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Writes down who this file mentions, so a person named in several files of the batch
    /// can be confirmed once in Verify rather than over and over.
    /// </summary>
    private async Task SuggestPersonsAsync(Guid intakeId, BulkIntakeItem item, BulkVerdict verdict,
        List<BulkIntakeRule> rules, CancellationToken ct)
    {
        var hints = verdict.Persons.ToList();
        if (verdict.PartnerHint is { } partnerHint)
        {
            // The account holder or fiscal partner named on the document.
            hints.AddRange(partnerHint.Split(" / ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(n => new BulkPersonHint(n, null, null, null, "Rekeninghouder of fiscale partner")));
        }
        foreach (var hint in hints)
        {
            // Keyed by the words a name is written from, so the same person appears once in
            // Verify rather than once per spelling.
            var key = BulkIntakeRules.NameKey(hint.Name);
            // Keys shorter than 3 characters give no usable match and are skipped.
            if (key.Length < 3)
            {
                continue;
            }
            // Local is checked first. Two hints from the same file with the same key are both
            // added before any save, and must end up as one person.
            var person = db.BulkIntakePersons.Local.FirstOrDefault(p => p.BulkIntakeId == intakeId && p.Key == key)
                ?? await db.BulkIntakePersons.SingleOrDefaultAsync(p => p.BulkIntakeId == intakeId && p.Key == key, ct);
            // A hint that only enriches adds nothing about a person nobody suggested yet.
            if (person is null && hint.EnrichOnly)
            {
                continue;
            }
            if (person is null)
            {
                person = new BulkIntakePerson
                {
                    Id = Guid.NewGuid(),
                    BulkIntakeId = intakeId,
                    Key = key,
                    Name = hint.Name.Length <= 200 ? hint.Name : hint.Name[..200],
                    Decision = rules.Any(r => r.Kind == BulkRuleKind.Person && r.Key == key)
                        ? BulkPersonDecision.NotNeeded
                        : BulkPersonDecision.Open
                };
                db.BulkIntakePersons.Add(person);
            }
            // The first birth date read is kept; a later one does not overwrite it.
            if (hint.DateOfBirth is not null && person.DateOfBirth is null)
            {
                person.DateOfBirth = hint.DateOfBirth;
                // The printed name replaces the stored one only together with the first birth
                // date, so that name and date come from the same document.
                if (hint.NameAsPrinted)
                {
                    person.Name = hint.Name.Length <= 200 ? hint.Name : hint.Name[..200];
                }
            }
            if (hint.Role is not null && person.Role is null)
            {
                person.Role = hint.Role;
                person.SharePercent = hint.SharePercent;
            }
            string source;
            if (hint.DateOfBirth is not null && hint.Role is null)
            {
                source = $"{item.FileName} ({hint.Heading}, geboortedatum)";
            }
            else
            {
                source = $"{item.FileName} ({hint.Heading})";
            }
            // Each source is listed once, up to a small number of them.
            var sources = (person.Sources ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
            // A source is added only if it is new, fewer than 5 are listed, and the joined text
            // stays within 1000 characters.
            if (!sources.Contains(source) &&
                sources.Count < 5 &&
                string.Join('\n', sources.Append(source)).Length <= 1000)
            {
                sources.Add(source);
                person.Sources = string.Join('\n', sources);
            }
        }
    }

    /// <summary>Everyone the portal expects to recognise in this company's documents: the
    /// people recorded to own or run it or its parent companies, up to 6 companies deep, and
    /// their families and relations.</summary>
    private async Task<IReadOnlyCollection<string>> OwnerNamesAsync(Guid? customerId,
        CancellationToken ct)
    {
        if (customerId is null)
        {
            return Array.Empty<string>();
        }
        // Through parents of parents, with a cap against a cycle.
        var chain = new List<Guid>();
        Guid? chained = customerId.Value;
        // The walk stops at a missing parent, at an id already seen, or after 6 companies.
        while (chained is { } id && !chain.Contains(id) && chain.Count < 6)
        {
            chain.Add(id);
            chained = await db.Customers.AsNoTracking().Where(c => c.Id == id)
                .Select(c => c.ParentCustomerId).SingleOrDefaultAsync(ct);
        }
        var today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        var owners = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => chain.Contains(r.CustomerId) && (r.EndDate == null || r.EndDate >= today)
                        && (r.Role == CompanyRole.Owner || r.Role == CompanyRole.Partner
                            || r.Role == CompanyRole.LimitedPartner
                            || r.Role == CompanyRole.Shareholder || r.Role == CompanyRole.Director
                            || r.Role == CompanyRole.Self || r.Role == CompanyRole.CertificateHolder
                            || r.Role == CompanyRole.Beneficiary
                            || r.Role == CompanyRole.ActualControl
                            || r.Role == CompanyRole.VotingRights
                            || r.IsUbo))
            .Select(r => r.PersonId).Distinct().ToListAsync(ct);
        if (owners.Count == 0)
        {
            return Array.Empty<string>();
        }
        // This query is not run on its own. It is composed into the one below, so it runs in the
        // database as part of it.
        var families = db.FamilyMembers.Where(m => owners.Contains(m.PersonId)).Select(m => m.FamilyId);
        var relatives = await db.FamilyMembers.AsNoTracking().Where(m => families.Contains(m.FamilyId))
            .Select(m => m.PersonId)
            .Concat(db.PersonRelations.Where(r => owners.Contains(r.PersonId)).Select(r => r.RelatedPersonId))
            .Concat(db.PersonRelations.Where(r => owners.Contains(r.RelatedPersonId)).Select(r => r.PersonId))
            .ToListAsync(ct);
        var everyone = owners.Concat(relatives).Distinct().ToList();
        return await db.Persons.AsNoTracking().Where(p => everyone.Contains(p.Id))
            .Select(p => p.DisplayName).ToListAsync(ct);
    }

    private async Task FinishReadingAsync(Data.BulkIntake intake, CancellationToken ct)
    {
        intake.EmployeeCount = await db.BulkIntakeItems
            .Where(i => i.BulkIntakeId == intake.Id && i.EmployeeKey != null)
            .Select(i => i.EmployeeKey)
            .Distinct().CountAsync(ct);
        // Whatever the running count came to, the intake is shown as fully processed once nothing
        // is pending.
        intake.ProcessedItems = intake.TotalItems;
        intake.Status = BulkIntakeStatus.ReadyForReview;
        intake.ReadyAt = clock.GetUtcNow();
        intake.UpdatedAt = intake.ReadyAt.Value;
        await BulkIntakeModes.ResolveAsync(db, intake, ct);
        // The mail is queued only once, even if this step runs again.
        if (!intake.ReadyEmailQueued)
        {
            await QueueReadyEmailAsync(intake, ct);
            intake.ReadyEmailQueued = true;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Tells the staff member who uploaded the ZIP that it is ready for review, in
    /// their own language.</summary>
    private async Task QueueReadyEmailAsync(Data.BulkIntake intake, CancellationToken ct)
    {
        var staff = await db.Users.AsNoTracking()
            .Where(u => u.Id == intake.CreatedByUserId && u.IsActive)
            .Select(u => new { u.Email, u.DisplayName, u.Language })
            .SingleOrDefaultAsync(ct);
        // No mail is sent if the uploader is inactive, unknown or has no email address.
        if (string.IsNullOrEmpty(staff?.Email))
        {
            return;
        }
        var language = await languages.ForAsync(ct, staff.Language);
        // The localised strings below are rendered in the staff member's language while this scope
        // is open.
        using var cultureScope = CultureScope.Use(language);
        var brand = await branding.GetAsync(ct);
        var counts = await db.BulkIntakeItems
            .Where(i => i.BulkIntakeId == intake.Id)
            .GroupBy(i => i.Bucket).Select(g => new { Key = g.Key, Count = g.Count() }).ToListAsync(ct);
        var destination = intake.Mode == BulkIntakeMode.AddDocuments
            ? $"/Admin/BulkIntake/Documents/{intake.Id}"
            : $"/Admin/BulkIntake/Wizard/{intake.Id}";
        // Without a public base URL, the mail carries only the relative path.
        var link = string.IsNullOrWhiteSpace(options.Value.PublicBaseUrl)
            ? destination
            : $"{options.Value.PublicBaseUrl.TrimEnd('/')}{destination}";
        var now = clock.GetUtcNow();
        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(),
            Kind = EmailKind.StaffNotification,
            To = staff.Email,
            Subject = L["{0}: the ZIP {1} is ready for review", brand.Settings.PortalName, intake.FileName],
            BodyText = $"{L["Hello {0},", staff.DisplayName ?? ""]}\n\n" +
                $"{L["All {0} files of {1} have been read. Important: {2}. Doubt: {3}. Not needed: {4}.", intake.TotalItems, intake.FileName, counts.FirstOrDefault(c => c.Key == BulkBucket.Important)?.Count ?? 0, counts.FirstOrDefault(c => c.Key == BulkBucket.Doubt)?.Count ?? 0, counts.FirstOrDefault(c => c.Key == BulkBucket.NotNeeded)?.Count ?? 0]}" +
                $"\n\n{L["Nothing goes to SharePoint and nothing is deleted until you approve. Review it here:"]}\n{link}",
            Language = language,
            RelatedCustomerId = intake.CustomerId,
            Status = EmailStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now
        });
    }

    /// <summary>
    /// Files the next important file of an approved intake. When none are left, the rest is
    /// deleted and the intake is closed; its folder is kept while any file failed to be filed.
    /// </summary>
    private async Task ApproveNextAsync(Data.BulkIntake intake, CancellationToken ct)
    {
        var next = await db.BulkIntakeItems
            .Where(i => i.BulkIntakeId == intake.Id && i.Bucket == BulkBucket.Important && i.Sha256 != ""
                     && (i.Status == BulkItemStatus.Read || i.Status == BulkItemStatus.Failed))
            .OrderBy(i => i.Sequence)
            .FirstOrDefaultAsync(ct);
        if (next is not null)
        {
            await FileAsync(intake, next, ct);
            return;
        }

        var rest = await db.BulkIntakeItems
            .Where(i => i.BulkIntakeId == intake.Id && i.Bucket != BulkBucket.Important
                     && (i.Status == BulkItemStatus.Read || i.Status == BulkItemStatus.Failed))
            .ToListAsync(ct);
        foreach (var item in rest)
        {
            storage.DeleteItem(intake.Id, item.Id);
            item.Status = BulkItemStatus.Deleted;
        }

        var filed = await db.BulkIntakeItems
            .CountAsync(i => i.BulkIntakeId == intake.Id && i.Status == BulkItemStatus.Filed, ct);
        var failed = await db.BulkIntakeItems
            .CountAsync(i => i.BulkIntakeId == intake.Id && i.Status == BulkItemStatus.FileFailed, ct);
        var deleted = await db.BulkIntakeItems
            .CountAsync(i => i.BulkIntakeId == intake.Id && i.Status == BulkItemStatus.Deleted, ct) + rest.Count;
        var alreadyInPortal = await db.BulkIntakeItems
            .CountAsync(i => i.BulkIntakeId == intake.Id && i.Status == BulkItemStatus.AlreadyInPortal, ct);
        intake.Status = BulkIntakeStatus.Done;
        intake.FinishedAt = clock.GetUtcNow();
        intake.UpdatedAt = intake.FinishedAt.Value;
        audit.Add("bulk_intake.finished", intake.CustomerId, "BulkIntake", intake.Id.ToString(),
            new { filed, failed, deleted, alreadyInPortal, approvedBy = intake.ApprovedByName },
            intake.ApprovedByUserId, intake.ApprovedByName);
        await db.SaveChangesAsync(ct);
        // When filing failed, the folder stays with those files in it.
        if (failed == 0)
        {
            storage.DeleteFolder(intake.Id);
        }
    }

    /// <summary>
    /// Reads files again from what their earlier reading left behind, for intakes that are
    /// still waiting for review. Files the staff sorted themselves are left alone.
    /// </summary>
    public async Task<int> RereadQuarantinedAsync(IReadOnlyCollection<Guid> itemIds,
        CancellationToken ct = default)
    {
        if (itemIds.Count == 0)
        {
            return 0;
        }

        // Only items still Read and not sorted by staff are re-read.
        var items = await db.BulkIntakeItems
            .Where(i => itemIds.Contains(i.Id) && i.Status == BulkItemStatus.Read && !i.BucketByStaff)
            .ToListAsync(ct);
        var intakeIds = items.Select(i => i.BulkIntakeId).Distinct().ToList();
        // Items whose intake has moved past ReadyForReview are skipped.
        var intakes = await db.BulkIntakes.AsNoTracking()
            .Where(b => intakeIds.Contains(b.Id) && b.Status == BulkIntakeStatus.ReadyForReview)
            .ToDictionaryAsync(b => b.Id, ct);
        var settings = await settingsStore.GetAsync(ct);
        var recognitionRules = await db.BulkIntakeRules.ToListAsync(ct);

        var owners = new Dictionary<Guid, IReadOnlyCollection<string>>();
        using var scope = scopes.CreateScope();
        var analyser = scope.ServiceProvider.GetRequiredService<RecognitionAnalyzer>();
        var count = 0;
        foreach (var item in items)
        {
            if (!intakes.TryGetValue(item.BulkIntakeId, out var intake))
            {
                continue;
            }
            var preRead = preReads.Load(storage.ItemPath(intake.Id, item.Id));
            if (preRead is null)
            {
                continue;
            }
            if (!owners.TryGetValue(intake.Id, out var names))
            {
                // Owner names are worked out once per intake.
                names = owners[intake.Id] = await OwnerNamesAsync(intake.CustomerId, ct);
            }
            var analysis = await analyser.AnalyseExtractedAsync(item.FileName, preRead.Extracted,
                item.CustomerId ?? intake.CustomerId, null, ct);
            var verdict = BulkClassifier.Decide(item.FileName, analysis, settings, names);
            item.Bucket = verdict.Bucket;
            item.Reason = verdict.Reason;
            item.Sender = verdict.Sender;
            item.Subject = verdict.Subject;
            item.DocumentType = verdict.Type;
            item.Confidence = verdict.Confidence;
            item.Year = verdict.Year;
            item.KvkNumber = verdict.KvkNumber;
            item.TemplateId = analysis.Learned?.Template.Id;
            var applied = BulkIntakeRules.Apply(item, recognitionRules,
                BulkIntakeRules.TextWords(analysis.Extracted.Text));
            if (applied is { } outcome)
            {
                item.Bucket = outcome.Bucket;
                item.Reason = outcome.Reason;
            }

            count++;
        }

        // All re-read items are saved together at the end.
        await db.SaveChangesAsync(ct);
        return count;
    }

    /// <summary>
    /// Starts recognition of a filed file. Where the intake's own reading is complete and was
    /// made under the current rules it is used; otherwise the recognition queue is woken to
    /// read the file itself.
    /// </summary>
    private async Task RecogniseFiledAsync(Guid uploadId, BulkIntakeItem item, byte[] content,
        PreRead? preRead, CancellationToken ct)
    {
        var recognitionId = await db.DocumentRecognitions
            .Where(r => r.UploadId == uploadId)
            .Select(r => (Guid?)r.Id)
            .SingleOrDefaultAsync(ct);
        if (recognitionId is not { } id)
        {
            return;
        }

        var reused = false;
        // The reading is reused only if it is complete and its stamp matches the current rules.
        if (preRead is not null && PreRead.IsComplete(item.FileName, preRead.Extracted)
            && preRead.Stamp == await RecognitionRulesStamp.ComputeAsync(db, ct))
        {
            try
            {
                reused = await recognitionWorker.ProcessPreReadAsync(id, content, preRead.Extracted, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                logger.LogWarning(ex,
                    "Recognising filed file {ItemId} with the intake's reading failed; the queue reads it.",
                    item.Id);
            }
        }
        // The worker may have left entities tracked, so the context is emptied before the audit
        // entry is saved.
        db.ChangeTracker.Clear();
        if (reused)
        {
            audit.Add("recognition.pre_read_used", null, "DocumentRecognition", id.ToString(),
                new { itemId = item.Id });
            await db.SaveChangesAsync(ct);
            return;
        }

        // Only a recognition that is still waiting is brought forward to now.
        await db.DocumentRecognitions
            .Where(r => r.Id == id && r.Status == RecognitionStatus.Waiting)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.NextAttemptAt, clock.GetUtcNow()), ct);
        recognitionSignal.Wake();
    }

    /// <summary>
    /// Files one approved file with its company as a staff upload, and records how that went.
    /// </summary>
    private async Task FileAsync(Data.BulkIntake intake, BulkIntakeItem item, CancellationToken ct)
    {
        var customerId = item.CustomerId ?? intake.CustomerId;
        var customer = customerId is { } cid
            ? await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == cid, ct)
            : null;
        string? error = null;
        Guid? uploadId = null;
        var duplicate = false;
        if (customer is null)
        {
            error = "no company";
        }
        else
        {
            var path = storage.ItemPath(intake.Id, item.Id);
            if (!File.Exists(path))
            {
                error = "missing";
            }
            else
            {
                var content = await File.ReadAllBytesAsync(path, ct);
                string? note = null;
                if (item.PersonId is { } personId)
                {
                    var personName = await db.Persons.AsNoTracking()
                        .Where(p => p.Id == personId)
                        .Select(p => p.DisplayName)
                        .SingleOrDefaultAsync(ct);
                    if (personName is not null)
                    {
                        note = L["From the ZIP {0}; belongs to {1}.", intake.FileName, personName];
                    }
                }
                // The pre-read is loaded before the item's file can be deleted below.
                var preRead = preReads.Load(path);
                var result = await staffUploads.AddFileAsync(customer,
                    intake.ApprovedByUserId ?? intake.CreatedByUserId, intake.ApprovedByName,
                    BulkIntakeService.FormFile(item.FileName, content), null, null, note, null, ct,
                    true, "staff");
                // AddFileAsync works on this context. Its entities are dropped, so the item is
                // reloaded fresh.
                db.ChangeTracker.Clear();
                error = result.Error;
                uploadId = result.UploadId;
                duplicate = result.Duplicate;
                if (uploadId is { } filedId)
                {
                    await RecogniseFiledAsync(filedId, item, content, preRead, ct);
                }
            }
        }

        var tracked = await db.BulkIntakeItems.SingleAsync(i => i.Id == item.Id, ct);
        if (duplicate)
        {
            tracked.Status = BulkItemStatus.AlreadyInPortal;
            // Errors are cut to 500 characters.
            tracked.Error = error is { Length: > 500 } ? error[..500] : error;
            storage.DeleteItem(intake.Id, item.Id);
        }
        else if (uploadId is not null)
        {
            tracked.Status = BulkItemStatus.Filed;
            tracked.UploadId = uploadId;
            tracked.Error = null;
            storage.DeleteItem(intake.Id, item.Id);
        }
        else
        {
            tracked.Status = BulkItemStatus.FileFailed;
            tracked.Error = error is { Length: > 500 } ? error[..500] : error;
        }
        // The intake passed in is no longer tracked after the clears above, so its UpdatedAt is
        // set directly in the database.
        await db.BulkIntakes
            .Where(b => b.Id == intake.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(b => b.UpdatedAt, clock.GetUtcNow()), ct);
        await db.SaveChangesAsync(ct);
    }

    private sealed record BulkReadExtras(Guid? TemplateId, IReadOnlySet<string>? Words)
    {
        public static readonly BulkReadExtras None = new(null, null);
    }
}
