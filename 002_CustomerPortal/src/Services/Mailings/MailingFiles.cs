using CustomerPortal.Data;
using CustomerPortal.Services.VirusScan;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Mailings;

/// <summary>
/// The pictures and attachments of a mailing, stored in the database. A file is added while the
/// text is being written and belongs to the mailing once the text that uses it is saved; a file
/// the saved text no longer uses is marked removed.
/// </summary>
public class MailingFiles(AppDbContext db, UploadScan scan, TimeProvider clock, IStringLocalizer<SharedResource> L)
{
    /// <summary>The picture type read from the first bytes, or null when it is no PNG, JPEG or GIF.</summary>
    public static string? ImageType(byte[] content) => content switch
    {
        [0x89, 0x50, 0x4E, 0x47, ..] => "image/png",
        [0xFF, 0xD8, 0xFF, ..] => "image/jpeg",
        [0x47, 0x49, 0x46, 0x38, ..] => "image/gif",
        _ => null,
    };

    /// <summary>Checks and stores one file; the result holds the file or why it was refused.</summary>
    public async Task<(MailingFile? File, string? Error)> AddAsync(MailingFileKind kind, string? fileName, byte[] content,
        Guid? mailingId, Guid userId, string? userName, string? contentType, CancellationToken ct = default)
    {
        if (content.Length == 0) return (null, L["The file is empty."]);
        var name = Path.GetFileName(fileName ?? "").Trim() is { Length: > 0 } n ? n : kind == MailingFileKind.Image ? "picture" : "file";
        string type;
        if (kind == MailingFileKind.Image)
        {
            if (ImageType(content) is not { } image) return (null, L["Only PNG, JPEG or GIF pictures can go in an email."]);
            if (content.Length > MailingHtmlLimits.MaxImageBytes)
                return (null, L["The picture is too large (at most {0} MB). Make it smaller first.", MailingHtmlLimits.MaxImageBytes / (1024 * 1024)]);
            type = image;
        }
        else
        {
            if (content.Length > MailingHtmlLimits.MaxTotalBytes)
                return (null, L["The file is too large (at most {0} MB).", MailingHtmlLimits.MaxTotalBytes / (1024 * 1024)]);
            type = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType;
        }

        var verdict = await scan.CheckBytesAsync(content, new ScanSubject("mailing", name, null, userId, userName), ct);
        if (!verdict.Allowed) return (null, verdict.Message ?? L["This file was refused."]);

        var file = new MailingFile
        {
            Id = Guid.NewGuid(), MailingId = mailingId, Kind = kind, FileName = name, ContentType = type,
            Content = content, Size = content.Length, CreatedByUserId = userId, CreatedAt = clock.GetUtcNow(),
        };
        db.MailingFiles.Add(file);
        await db.SaveChangesAsync(ct);
        return (file, null);
    }

    /// <summary>The total size of the given pictures and of the given attachments.</summary>
    public async Task<(long Images, long Attachments)> SizesAsync(IEnumerable<Guid> images, IEnumerable<Guid> attachments,
        CancellationToken ct = default)
    {
        var imageIds = images.ToList();
        var attachmentIds = attachments.ToList();
        var sizes = await db.MailingFiles.AsNoTracking()
            .Where(f => imageIds.Contains(f.Id) || attachmentIds.Contains(f.Id))
            .Select(f => new { f.Id, f.Size })
            .ToListAsync(ct);
        return (sizes.Where(f => imageIds.Contains(f.Id)).Sum(f => (long)f.Size),
                sizes.Where(f => attachmentIds.Contains(f.Id)).Sum(f => (long)f.Size));
    }

    /// <summary>
    /// Ties the pictures the text uses and the chosen attachments to the mailing (a file not yet
    /// tied to one only when this user added it) and marks its other files removed. The caller saves.
    /// </summary>
    public async Task AttachAsync(Mailing mailing, IReadOnlySet<Guid> images, IReadOnlyCollection<Guid> attachments,
        Guid userId, CancellationToken ct = default)
    {
        var wanted = images.Concat(attachments).ToList();
        var files = await db.MailingFiles
            .Where(f => f.MailingId == mailing.Id || (wanted.Contains(f.Id) && f.MailingId == null && f.CreatedByUserId == userId))
            .ToListAsync(ct);
        foreach (var file in files)
        {
            var used = file.Kind == MailingFileKind.Image ? images.Contains(file.Id) : attachments.Contains(file.Id);
            file.MailingId = mailing.Id;
            file.Removed = !used;
        }
    }
}
