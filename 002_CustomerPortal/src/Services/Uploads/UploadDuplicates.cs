using System.Security.Cryptography;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using CustomerPortal.Data;
using CustomerPortal.Services.Localization;

namespace CustomerPortal.Services.Uploads;

/// <summary>
/// Finds earlier uploads with the same content (SHA-256) for the same uploader and builds
/// localized messages that say when that file was already uploaded.
/// </summary>
public class UploadDuplicates
{
    private readonly AppDbContext _db;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public UploadDuplicates(AppDbContext db, IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _localizer = L;
    }

    /// <summary>
    /// Normalizes a SHA-256 hex digest: trimmed and lower case. Returns null unless the result
    /// is exactly 64 hexadecimal characters.
    /// </summary>
    public static string Clean(string sha256)
    {
        var x = sha256?.Trim().ToLowerInvariant();

        // The length is checked after trimming, so surrounding whitespace is accepted. Only
        // lower-case hex needs testing because the input was already lowered.
        if (x is null || 64 != x.Length || !x.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            return null;

        return x;
    }

    /// <summary>
    /// SHA-256 digest of the given content as lower-case hex.
    /// </summary>
    public static string Compute(ReadOnlySpan<byte> content)
    {
        // This always gives 64 lower-case hex characters, the same form Clean accepts.
        return Convert.ToHexStringLower(SHA256.HashData(content));
    }

    /// <summary>
    /// Returns the earliest upload with the same content hash: for a private person among that
    /// person's uploads, otherwise among the customer's own uploads. Null if the hash is invalid
    /// or nothing matches.
    /// </summary>
    public async Task<Upload> FindAsync(Guid customerId, Guid? privatePersonId, string sha256, CancellationToken ct = default)
    {
        // Normalizing to the lower-case form that Compute produces lets stored hashes match on
        // plain equality.
        var hash = Clean(sha256);

        if (hash is null)
            return null;
        
        // A private person's uploads are matched without the customer id. The customer branch
        // excludes uploads tied to any private person, so those never count as the customer's own.
        var persons = privatePersonId is { } p
            ? _db.Uploads.Where(u => u.PrivatePersonId == p && u.ContentSha256 == hash)
            : _db.Uploads.Where(u => u.CustomerId == customerId && u.PrivatePersonId == null && u.ContentSha256 == hash);

        // Ascending CompletedAt puts the earliest upload first, and FirstOrDefaultAsync yields
        // null when nothing matches.
        return await persons.OrderBy(u => u.CompletedAt).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// A message ready to be shown to the customer: 'You already uploaded this file on X'.
    /// </summary>
    public string CustomerMessage(Upload existing)
    {
        return _localizer["You already uploaded this file on {0}.", Day(existing.CompletedAt)].Value;
    }

    /// <summary>
    /// The same message, for the staff area, where we also give the name of the file.
    /// </summary>
    public string StaffMessage(Upload existing)
    {
        return _localizer["This file is already in the portal: uploaded on {0} ({1}).", Day(existing.CompletedAt), existing.FileName].Value;
    }

    private string Day(DateTimeOffset at)
    {
        // The date pattern is itself localized. The calendar day follows the server's local time
        // zone, not the uploader's.
        return TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local).ToString(_localizer["d MMMM yyyy"], LocalizerCulture.FormatCulture(_localizer));
    }
}
