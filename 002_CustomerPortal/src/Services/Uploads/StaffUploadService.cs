using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.VirusScan;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.Uploads;

/// <summary>
/// Lets staff add files to a customer's account. The files go into the company's
/// SharePoint folder with the same checks, the same virus scan, the same duplicate
/// check and the same reading queue as customer uploads. A zip file is unpacked
/// file by file with a limit on the number of files and the unpacked size; an
/// encrypted zip or one containing another zip is refused.
/// </summary>
public class StaffUploadService
{
    private readonly AppDbContext db;
    private readonly GraphConnector connector;
    private readonly SharePointFolders folders;
    private readonly SharePointFiles files;
    private readonly UploadService uploads;
    private readonly AuditLog audit;
    private readonly RecognitionQueue recognition;
    private readonly RecognitionSignal recognitionSignal;
    private readonly RecognitionWorker worker;
    private readonly DocumentFiling filing;
    private readonly UploadDuplicates duplicates;
    private readonly TimeProvider clock;
    private readonly IStringLocalizer<SharedResource> L;
    private readonly ILogger<StaffUploadService> logger;
    private readonly UploadScan scan;

    /// <summary>How long staff wait for an uploaded document to be read before the
    /// reply returns; past this the queue finishes it.</summary>
    public static TimeSpan ReadNowLimit { get; set; } = TimeSpan.FromSeconds(20);

    public StaffUploadService(AppDbContext db, GraphConnector connector,
        SharePointFolders folders, SharePointFiles files, UploadService uploads,
        AuditLog audit, RecognitionQueue recognition, RecognitionSignal recognitionSignal,
        RecognitionWorker worker, DocumentFiling filing, UploadDuplicates duplicates,
        TimeProvider clock, IStringLocalizer<SharedResource> L,
        ILogger<StaffUploadService> logger, UploadScan scan)
    {
        this.db = db;
        this.connector = connector;
        this.folders = folders;
        this.files = files;
        this.uploads = uploads;
        this.audit = audit;
        this.recognition = recognition;
        this.recognitionSignal = recognitionSignal;
        this.worker = worker;
        this.filing = filing;
        this.duplicates = duplicates;
        this.clock = clock;
        this.L = L;
        this.logger = logger;
        this.scan = scan;
    }

    /// <summary>The largest zip file that is accepted.</summary>
    public const long MaxRequestBytes = 104_857_600;
    /// <summary>The largest single file that is kept or unpacked (the customer's
    /// policy can set a smaller one).</summary>
    public const long MaxFileBytes = 52_428_800;
    /// <summary>The most files in one go.</summary>
    public const int MaxFiles = 25;
    /// <summary>The most files in one zip file.</summary>
    public const int MaxZipEntries = 200;
    /// <summary>The largest packing ratio (unpacked size / zip size, with at least 1 MB
    /// unpacked) that is unpacked.</summary>
    public const int MaxZipRatio = 100;
    private static readonly HashSet<string> ZipNoise = new(StringComparer.OrdinalIgnoreCase)
    { ".DS_Store", "Thumbs.db", "desktop.ini" };

    /// <summary>Keeps one or more uploaded files on a customer's account, with an
    /// optional category, year and note. A zip file is unpacked and each file inside
    /// it is kept. A <paramref name="year"/> outside 1990-2100 means none.</summary>
    public async Task<List<StaffUploadResult>> AddAsync(Customer customer, Guid staffUserId,
        string byName, IReadOnlyList<IFormFile> formFiles, string? category,
        int? year, string? noteText, CancellationToken ct = default)
    {
        var results = new List<StaffUploadResult>();
        (category, year) = Clean(category, year);
        var note = NewNote(customer, staffUserId, noteText);
        var policy = await uploads.GetPolicyAsync(customer.Id, ct);
        var maxBytes = Math.Min(policy.MaxFileBytes, MaxFileBytes);
        // Only the first MaxFiles uploads are handled; a zip counts as one file however many
        // entries it holds. The rest are refused below without being audited.
        foreach (var file in formFiles.Take(MaxFiles))
        {
            if (IsZip(file.FileName))
            {
                var zip = await AddZipAsync(customer, staffUserId, byName, file, category, year, noteText, ct);
                // A zip refused as a whole becomes one result named after the zip; otherwise there
                // is one result per entry that was not skipped.
                results.AddRange(zip.Error is null ? zip.Entries :
                    [new StaffUploadResult(zip.FileName, null, zip.Error, null, false)]);
                continue;
            }
            // readNow is true only on this path, so a single file added here is read while staff
            // wait.
            results.Add(await AddOneAsync(customer, staffUserId, byName, file, policy, maxBytes, category, year, note, true, ct));
        }
        foreach (var file in formFiles.Skip(MaxFiles))
            results.Add(new StaffUploadResult(file.FileName, null,
                L["At most {0} files at once.", MaxFiles], null, false));
        return results;
    }

    /// <summary>Keeps one uploaded file on a customer's account, on the existing note
    /// or a new one. The reading is left to the queue, or held back when asked.</summary>
    public async Task<StaffUploadResult> AddFileAsync(Customer customer, Guid staffUserId,
        string byName, IFormFile file, string? category, int? year, string? noteText,
        Guid? noteId, CancellationToken ct = default, bool holdRecognition = false,
        string source = "staff")
    {
        var (safeCategory, safeYear) = Clean(category, year);
        UploadNote? note = null;
        // A note id is honoured only when the note belongs to this customer and this staff user;
        // otherwise a new note is made from the text, or none when the text is empty.
        if (noteId is { } existing)
            note = await db.UploadNotes.SingleOrDefaultAsync(n =>
                n.Id == existing && n.CustomerId == customer.Id && n.UserId == staffUserId, ct);
        note ??= NewNote(customer, staffUserId, noteText);
        var policy = await uploads.GetPolicyAsync(customer.Id, ct);
        var maxBytes = Math.Min(policy.MaxFileBytes, MaxFileBytes);
        var result = await AddOneAsync(customer, staffUserId, byName, file, policy,
            maxBytes, safeCategory, safeYear, note, false, ct,
            holdRecognition: holdRecognition, source: source);
        // A note id is returned only when the file was kept.
        return result with { NoteId = result.UploadId is null ? null : note?.Id };
    }

    /// <summary>Whether an upload is a zip file, by extension.</summary>
    public static bool IsZip(string? fileName) =>
        string.Equals(Path.GetExtension(fileName ?? ""), ".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>Unpacks a zip file and keeps each file inside it like a file of its
    /// own: checked (size, type, content), virus scanned together, duplicate-checked
    /// and read later; one note for all of them.</summary>
    public async Task<StaffZipResult> AddZipAsync(Customer customer, Guid staffUserId,
        string byName, IFormFile zipFile, string? category, int? year, string? noteText,
        CancellationToken ct = default)
    {
        (category, year) = Clean(category, year);
        var zipName = FileChecks.CleanName(Path.GetFileName(zipFile.FileName)) ?? "archive.zip";

        async Task<StaffZipResult> Refuse(string code, string message)
        {
            await RefuseAsync(customer, zipName, code, message, ct);
            return new StaffZipResult(zipName, message, []);
        }

        var policy = await uploads.GetPolicyAsync(customer.Id, ct);
        var maxBytes = Math.Min(policy.MaxFileBytes, MaxFileBytes);
        // An empty zip is refused as too large too, with the same message.
        if (zipFile.Length <= 0 || zipFile.Length > MaxRequestBytes)
            return await Refuse("too_large", L["The file is larger than the limit of {0}.", UploadService.FormatSize(MaxRequestBytes)]);

        await using var memory = new MemoryStream();
        await zipFile.CopyToAsync(memory, ct);
        // The position is rewound because ZipArchive reads from the current position; leaveOpen is
        // true because "memory" is disposed by its own await using.
        memory.Position = 0;
        // The zip itself is scanned first.
        var zipVerdict = await scan.CheckBytesAsync(memory.ToArray(),
            new ScanSubject("staff", zipName, customer.Id, staffUserId, byName), ct);
        if (!zipVerdict.Allowed)
            return await Refuse(zipVerdict.Code, zipVerdict.Message);

        System.IO.Compression.ZipArchive archive;
        try
        {
            // Only an unreadable zip structure is caught here; other exceptions propagate.
            archive = new System.IO.Compression.ZipArchive(memory, System.IO.Compression.ZipArchiveMode.Read, true);
        }
        catch (InvalidDataException)
        {
            return await Refuse("zip_invalid", L["This zip file can't be opened."]);
        }
        using (archive)
        {
            // The entry count includes folders and clutter entries that are skipped later.
            if (archive.Entries.Count > MaxZipEntries)
                return await Refuse("zip_too_many", L["The zip file has more than {0} files.", MaxZipEntries]);
            // One encrypted entry refuses the whole zip, before anything is unpacked.
            if (archive.Entries.Any(e => e.IsEncrypted))
                return await Refuse("zip_encrypted", L["The zip file is protected with a password. Unpack it yourself and add the files."]);
            // The declared unpacked total is checked against the policy size, not against
            // MaxFileBytes; the declared sizes can be false, so the bytes actually read are
            // counted again further down.
            if (archive.Entries.Sum(e => e.Length) > policy.MaxFileBytes)
                return await Refuse("zip_too_large", L["Unpacked, the zip file is larger than the limit of {0}.", UploadService.FormatSize(policy.MaxFileBytes)]);

            var text = noteText?.Trim();
            var note = NewNote(customer, staffUserId,
                (string.IsNullOrEmpty(text) ? "" : text + "\n") + L["From {0}", zipName]);
            var results = new List<StaffUploadResult>();
            // The files are unpacked into a folder of their own and scanned together
            // once all of them are there; only the files that pass are kept.
            var folder = Path.Combine(scan.WorkFolder, Guid.NewGuid().ToString("N"));
            var toScan = new List<(int Index, string FileName, string Path)>();
            var unpacked = 0L;
            try
            {
                foreach (var entry in archive.Entries)
                {
                    // Backslashes are turned into slashes first, so the folder, __MACOSX and path
                    // checks below see zips made on Windows the same way.
                    var entryPath = entry.FullName.Replace('\\', '/');
                    // Skipped entries are not audited and do not appear in the results; they are
                    // not counted as refused.
                    if (entryPath.EndsWith('/') || entry.Name.Length == 0
                        || entryPath.StartsWith("__MACOSX/", StringComparison.OrdinalIgnoreCase)
                        || entryPath.Contains("/__MACOSX/", StringComparison.OrdinalIgnoreCase)
                        || ZipNoise.Contains(entry.Name) || entry.Name.StartsWith("._", StringComparison.Ordinal))
                        continue;              // a folder or the computer's own clutter
                    var name = Path.GetFileName(entryPath);
                    // A leading slash, a drive colon or any ".." part is refused, even though the
                    // name alone is used afterwards, so such entries never reach a later step.
                    if (entryPath.StartsWith('/') || entryPath.Contains(':')
                        || entryPath.Split('/').Any(part => part == ".."))
                    {
                        results.Add(await RefuseAsync(customer, name, "zip_unsafe_path",
                            L["The path of this file in the zip is not safe, so it was not unpacked."], ct, zipName));
                        continue;
                    }
                    if (IsZip(name))
                    {
                        results.Add(await RefuseAsync(customer, name, "zip_nested",
                            L["Zip files inside a zip file are not unpacked."], ct, zipName));
                        continue;
                    }
                    // A compression ratio this high only exists to silt up the disk.
                    if (entry.Length > 1_048_576 && entry.CompressedLength > 0
                        && entry.Length / entry.CompressedLength > MaxZipRatio)
                    {
                        results.Add(await RefuseAsync(customer, name, "zip_bomb",
                            L["This file is packed suspiciously tightly, so it was not unpacked."], ct, zipName));
                        continue;
                    }
                    if (entry.Length > maxBytes)
                    {
                        results.Add(await RefuseAsync(customer, name, "too_large",
                            L["The file is larger than the limit of {0}.", UploadService.FormatSize(maxBytes)], ct, zipName));
                        continue;
                    }
                    // The declared size is not trusted; reading stops past the limit.
                    byte[] bytes;
                    try { bytes = await ReadAtMostAsync(entry, maxBytes, ct); }
                    catch (InvalidDataException)
                    {
                        results.Add(await RefuseAsync(customer, name, "zip_invalid",
                            L["This file in the zip can't be read."], ct, zipName));
                        continue;
                    }
                    // The running total counts only entries that were read, so refused entries do
                    // not use up the allowance for later ones.
                    unpacked += bytes.Length;
                    // The central directory's own size is not the unpacked size.
                    if (bytes.Length > maxBytes || unpacked > policy.MaxFileBytes)
                    {
                        results.Add(await RefuseAsync(customer, name, "zip_bomb",
                            L["This file is packed suspiciously tightly, so it was not unpacked."], ct, zipName));
                        continue;
                    }

                    Directory.CreateDirectory(folder);
                    // Files are named by their position in toScan (0, 1, 2...), never by the name
                    // inside the zip, so no entry name can choose where a file lands on disk.
                    var path = Path.Combine(folder, toScan.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    try { await File.WriteAllBytesAsync(path, bytes, ct); }
                    catch (IOException ex) when (FileScanner.IsVirusError(ex))
                    {
                        // The virus scanner can block writing a known-infected file;
                        // report that verdict, the same message a single upload gets.
                        var verdict = await scan.BlockedWriteAsync(new ScanSubject("staff", name, customer.Id, staffUserId, byName), ct);
                        results.Add(await RefuseAsync(customer, name, verdict.Code, verdict.Message, ct, zipName));
                        continue;
                    }
                    // The index is taken before the placeholder is added, so it points at that
                    // placeholder.
                    toScan.Add((results.Count, name, path));
                    // The null placeholder keeps the result at the position recorded in toScan;
                    // every placeholder is replaced in the loop after the scan, so the list keeps
                    // the order of the entries in the zip.
                    results.Add(null!);           // filled in after the scan
                }

                // The unpacked set is scanned once; when the scanner is unavailable
                // every file is refused.
                var batch = await scan.CheckFolderAsync(folder,
                    toScan.Select(x => (x.Path, new ScanSubject("staff", x.FileName,
                        customer.Id, staffUserId, byName))).ToList(), ct);
                foreach (var (index, fileName, path) in toScan)
                {
                    // When the scanner is unavailable, every unpacked file gets the outage
                    // refusal; none of them is kept unscanned.
                    if (batch.RefusedAll is { } outage)
                    {
                        results[index] = await RefuseAsync(customer, fileName, outage.Code,
                            outage.Message, ct, zipName);
                        continue;
                    }
                    if (batch.Infected.Contains(path))
                    {
                        results[index] = await RefuseAsync(customer, fileName, "virus_found",
                            scan.RefusedMessage, ct, zipName);
                        continue;
                    }
                    // The bytes are read back from the work folder, the copy the scanner checked,
                    // not from the earlier buffer.
                    var bytes = await File.ReadAllBytesAsync(path, ct);
                    using var stream = new MemoryStream(bytes);
                    var file = new FormFile(stream, 0, bytes.Length, "file", fileName);
                    // scanned: true skips the per-file scan in AddOneAsync; readNow is false, so
                    // files from a zip are always left to the queue.
                    results[index] = await AddOneAsync(customer, staffUserId, byName, file,
                        policy, maxBytes, category, year, note, false, ct, zipName,
                        holdRecognition: false, scanned: true);
                }
            }
            finally
            {
                // The work folder is removed even when a step throws, so unpacked files never stay
                // on disk.
                if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            }
            var entries = results.Select(r => r).ToList();
            audit.Add("upload.zip_unpacked", customer.Id, null, null, new
            {
                File = zipName, Size = zipFile.Length,
                Kept = entries.Count(r => r.UploadId is not null),
                Duplicate = entries.Count(r => r.Duplicate),
                Refused = entries.Count(r => r.UploadId is null && !r.Duplicate)
            });
            // The note and the audit entry are saved here; the note is added to the context only
            // by the first file kept.
            await db.SaveChangesAsync(ct);
            return new StaffZipResult(zipName, null, entries);
        }
    }

    /// <summary>Reads an entry in full with a limit on the number of bytes; the
    /// declared size in the central directory is not trusted, and throws
    /// InvalidDataException when the data can't be opened.</summary>
    private static async Task<byte[]> ReadAtMostAsync(
        System.IO.Compression.ZipArchiveEntry entry, long maxBytes, CancellationToken ct)
    {
        await using var source = await entry.OpenAsync(ct);
        using var target = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = await source.ReadAsync(buffer, ct)) > 0)
        {
            target.Write(buffer, 0, n);
            // Reading stops just past the limit instead of exactly at it, so the buffer can end up
            // to one buffer (81,920 bytes) over maxBytes; the caller treats any length over
            // maxBytes as a refusal.
            if (target.Length > maxBytes) break;     // checked again by the caller
        }
        return target.ToArray();
    }

    /// <summary>The category and year, cleaned: an unknown category is none, and
    /// <paramref name="year"/> out of range is none.</summary>
    private static (string? Category, int? Year) Clean(string? category, int? year) =>
        (category is { Length: > 0 } c && DocumentCategories.IsKnown(c) ? c : null,
            year is >= 1990 and <= 2100 ? year : null);

    /// <summary>A new note from the text, or none when the text is empty.</summary>
    private UploadNote? NewNote(Customer customer, Guid staffUserId, string? noteText)
    {
        var text = noteText?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        return new UploadNote
        {
            Id = Guid.NewGuid(), CustomerId = customer.Id, UserId = staffUserId,
            Text = text.Length <= 1000 ? text : text[..1000], CreatedAt = clock.GetUtcNow()
        };
    }

    /// <summary>Moves an upload whose category uses a year into the folder of the
    /// year staff gave, unless its category was set by hand or it is there already.</summary>
    public async Task ApplyYearAsync(Upload record, int? year, string? byName,
        CancellationToken ct = default)
    {
        // The year must be inside the same 1990-2100 range that Clean uses, so a year Clean
        // dropped cannot move a file here.
        if (year is not (>= 1990 and <= 2100) || record.CategoryManual) return;
        var category = DocumentCategories.Find(record.Category);
        if (category is null || !category.UsesYear) return;
        var path = record.SharePointPath;
        // The prefix ends in a slash so that a folder whose name only starts with the same text
        // does not count as the year's folder.
        if (path is null || path.StartsWith(
                string.Join('/', DocumentCategories.FolderPath(category.Code, year)) + '/',
                StringComparison.Ordinal))
            return;                            // not filed, or already in the right year's folder
        await filing.FileAsync(record, category.Code, year, false, byName, ct);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Validates and keeps one file (see <see cref="AddAsync"/> for the
    /// contract); a rejection is audited and the rest remain valid.</summary>
    private async Task<StaffUploadResult> AddOneAsync(Customer customer, Guid staffUserId,
        string byName, IFormFile file, UploadPolicy policy, long maxBytes,
        string? category, int? year, UploadNote? note, bool readNow, CancellationToken ct,
        string? fromZip = null, bool holdRecognition = false, bool scanned = false,
        string source = "staff")
    {
        var fileName = FileChecks.CleanName(Path.GetFileName(file.FileName));
        if (fileName is null)
            return await RefuseAsync(customer, file.FileName, "invalid_name",
                L["This file name can't be used. Rename the file and try again."], ct, fromZip);
        var extension = FileChecks.Extension(fileName);
        if (!UploadService.AllowedExtensions(policy).Contains(extension) || UploadRules.Blocked.Contains(extension))
            return await RefuseAsync(customer, fileName, "type_not_allowed",
                L["Files of this type ({0}) can't be uploaded.",
                    extension.Length > 0 ? extension : L["no extension"].Value], ct, fromZip);
        if (file.Length <= 0)
            return await RefuseAsync(customer, fileName, "empty", L["The file is empty."], ct, fromZip);
        if (file.Length > maxBytes)
            return await RefuseAsync(customer, fileName, "too_large",
                L["The file is larger than the limit of {0}.", UploadService.FormatSize(maxBytes)],
                ct, fromZip);
        byte[] content;
        // The buffer is sized from file.Length, which has already been checked to be between 1 and
        // maxBytes, so the int cast cannot overflow.
        using (var memory = new MemoryStream((int)file.Length))
        {
            await file.CopyToAsync(memory, ct);
            content = memory.ToArray();
        }
        // Only the first 64 KB of the content is passed to the type check.
        if (!FileChecks.ContentMatchesExtension(extension, content.AsSpan(0, Math.Min(content.Length, 65536))))
            return await RefuseAsync(customer, fileName, "content_mismatch",
                L["The file's content does not match its type, so it was not accepted."], ct, fromZip);

        var sha256 = UploadDuplicates.Compute(content);
        // A duplicate is refused with Duplicate set, so the zip audit counts it apart from other
        // refusals.
        if (await duplicates.FindAsync(customer.Id, default, sha256, ct) is { } existing)
            return await RefuseAsync(customer, fileName, "duplicate",
                duplicates.StaffMessage(existing), ct, fromZip) with { Duplicate = true };

        // Virus checking on the bytes read (a zip's files were checked together; see
        // AddZipAsync), then SharePoint.
        if (!scanned)
        {
            var verdict = await scan.CheckBytesAsync(content,
                new ScanSubject(source, fileName, customer.Id, staffUserId, byName), ct);
            if (!verdict.Allowed)
                return await RefuseAsync(customer, fileName, verdict.Code, verdict.Message, ct, fromZip);
        }

        SharePointFile remote;
        try
        {
            var connection = await connector.ConnectAsync(ct, true);
            var folder = await CompanyFolderAsync(customer, connection, ct);
            // This result is not audited through RefuseAsync.
            if (folder is null)
                return new StaffUploadResult(fileName, null,
                    L["The company has no SharePoint folder yet. Create it on the Settings tab first."], null, false);
            remote = await files.UploadAsync(connection, folder.Value, fileName, content, ct);
        }
        catch (Exception ex) when (ex is GraphNotReadyException or GraphException or HttpRequestException or InvalidOperationException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogWarning("Staff upload for {CustomerKey} not saved in SharePoint: {Message}",
                customer.CustomerKey, ex.Message);
            return new StaffUploadResult(fileName, null,
                L["SharePoint did not accept the file. Please try again later."], null, false);
        }

        var now = clock.GetUtcNow();
        // A note loaded from the database or already added by an earlier file is Attached or
        // Added, so it is added only once.
        if (note is not null && db.Entry(note).State == EntityState.Detached)
            db.UploadNotes.Add(note);
        // The session is created already completed and expired, because the bytes were sent to
        // SharePoint directly and no upload session is left open.
        var session = new UploadSession
        {
            Id = Guid.NewGuid(), CustomerId = customer.Id, UserId = staffUserId,
            FileName = fileName, DeclaredSize = content.Length, BytesReceived = content.Length,
            Status = UploadStatus.Completed, GraphUploadUrlProtected = "",
            UploadNoteId = note?.Id, ExpiresAt = now, CreatedAt = now, LastActivityAt = now
        };
        db.UploadSessions.Add(session);
        var record = new Upload
        {
            Id = Guid.NewGuid(), CustomerId = customer.Id, UserId = staffUserId,
            UploadSessionId = session.Id,
            FileName = remote.Name.Length <= 260 ? remote.Name : remote.Name[..260],
            SizeBytes = content.Length, SharePointItemId = remote.Id,
            CompletedAt = now, UploadNoteId = note?.Id, UploadedByStaff = true,
            ContentSha256 = sha256, ContentSha256Verified = true
        };
        db.Uploads.Add(record);
        audit.Add("upload.added_by_staff", customer.Id, "Upload", record.Id.ToString(),
            new { record.FileName, record.SizeBytes, Category = category, Year = year,
                Note = note is not null,
                // The zip the file was unpacked from, if any.
                File = fromZip });
        var job = await recognition.EnqueueAsync(record, ct);
        // A file read right away (or held back) is due for the queue only after the
        // wait is over.
        if (job is not null && (readNow || holdRecognition))
            job.NextAttemptAt = now + ReadNowLimit + TimeSpan.FromMinutes(2);
        // The record is saved before filing, because filing uses its id and SharePoint identifier.
        await db.SaveChangesAsync(ct);   // the record's id and SharePoint identifier
        if (category is not null)
        {
            var filed = await filing.FileAsync(record, category, year, true, byName, ct);
            // When filing fails, the category is still recorded on the upload.
            if (!filed.Ok) filing.Record(record, category, true, byName);
            await db.SaveChangesAsync(ct);
        }
        // A held-back job is neither read now nor woken; whoever asked for the hold starts it.
        if (job is not null && readNow)
            await ReadNowAsync(record, job.Id, year, byName, ct);
        else if (job is not null && !holdRecognition)
            recognitionSignal.Wake();
        return new StaffUploadResult(record.FileName, record.Id, null, null, false);
    }

    /// <summary>Waits for the reading of a fresh staff upload and re-files its
    /// automatic category into the given year; past the limit the queue finishes it.
    /// The reading runs on the worker's own database context.</summary>
    private async Task ReadNowAsync(Upload record, Guid jobId, int? year, string? byName,
        CancellationToken ct)
    {
        bool done;
        try { done = await worker.ProcessNowAsync(jobId, ReadNowLimit, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Reading staff upload {UploadId} right away failed; the queue reads it.", record.Id);
            done = false;
        }
        if (!done)
        {
            var job = await db.DocumentRecognitions.SingleOrDefaultAsync(r => r.Id == jobId, ct);
            // Only a job that is still pending is brought forward to now, undoing the delay set
            // when it was queued; a job that has started or finished is left alone.
            if (job is { Status: RecognitionStatus.Waiting })
            {
                job.NextAttemptAt = clock.GetUtcNow();
                await db.SaveChangesAsync(ct);
            }
            recognitionSignal.Wake();
            return;
        }
        await ApplyYearAsync(record, year, byName, ct);
    }

    /// <summary>The company's SharePoint drive and folder; creates the folder when it
    /// is missing, then asks once more.</summary>
    private async Task<(string DriveId, string FolderId)?> CompanyFolderAsync(Customer customer,
        GraphConnection connection, CancellationToken ct)
    {
        // Two attempts: read the stored folder, and when it is missing create it once and read
        // again.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var stored = await db.Customers.AsNoTracking()
                .Where(c => c.Id == customer.Id)
                .Select(c => new { c.SharePointDriveId, c.SharePointFolderItemId })
                .SingleAsync(ct);
            // A folder id is remembered together with the drive it is in; it is used
            // only when that drive is the connection's drive.
            if (stored.SharePointFolderItemId is { } id && stored.SharePointDriveId == connection.DriveId)
                return (stored.SharePointDriveId, id);
            if (!(await folders.EnsureAsync(customer.Id, null, ct)).Ok) return null;
        }
        return null;
    }

    /// <summary>Audits a refusal ("upload.rejected" with the reason and the zip the
    /// file came from) and returns the result for the file, which keeps its name.</summary>
    private async Task<StaffUploadResult> RefuseAsync(Customer customer, string fileName,
        string code, string message, CancellationToken ct, string? fromZip = null)
    {
        audit.Add("upload.rejected", customer.Id, null, null,
            new { File = fileName?[..Math.Min(fileName.Length, 260)], Code = code, ByStaff = true,
                // The zip the file was unpacked from, for anyone who then goes
                // looking for where it went.
                Zip = fromZip });
        // Each refusal is saved at once, so it is audited even when a later file or step fails.
        await db.SaveChangesAsync(ct);
        return new StaffUploadResult(fileName ?? "", null, message, null, false);
    }
}
