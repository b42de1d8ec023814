using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;
using CustomerPortal.Services.VirusScan;

namespace CustomerPortal.Services.Persons;

/// <summary>The photo a person chose for their own account.</summary>
/// <remarks>
/// The photo belongs to the <i>person</i> the account speaks for. Only that account may change or remove it,
/// and that is enforced here, not trusted to the page that happens to call us.
///
/// <para>When the server can shape a photo (<see cref="ResizesPhotos"/>), an upload is reduced to at most
/// 1024 px and 2 MB before it is saved; without it a file must already fit within 2 MB.</para>
/// </remarks>
public class PersonPhotos
{
    private readonly AppDbContext _db;
    private readonly AuditLog _audit;
    private readonly TimeProvider _clock;
    private readonly Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> _L;
    private readonly UploadScan _scan;
    private readonly IPhotoCodec? _codec;

    public const int MaxBytes = 2 * 1024 * 1024;
    /// <summary>How large a <i>file</i> may be handed to an upload, because it is shaped into <see cref="MaxBytes"/> before it is saved.</summary>
    public const int MaxUploadBytes = 11 * 1024 * 1024;
    public const int MaxSide = 1024;
    public const int JpegQuality = 85;

    public PersonPhotos(AppDbContext db, AuditLog audit, TimeProvider clock, Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> L, UploadScan scan, IPhotoCodec? codec = null)
    {
        _db = db;
        _audit = audit;
        _clock = clock;
        _L = L;
        _scan = scan;
        _codec = codec;
    }

    /// <summary>Whether uploads are shaped into a small image on the server. False when no photo codec is available.</summary>
    public bool ResizesPhotos => _codec is not null;

    /// <summary>How large an uploaded <i>file</i> may be. A raw photo can be several times <see cref="MaxBytes"/>; it is shaped down before it is saved, so the cap applies to the stored result.</summary>
    public int UploadLimitBytes => _codec is null ? MaxBytes : MaxUploadBytes;

    /// <summary>The person this account speaks for, making one from the account if it has none yet.</summary>
    /// <remarks>
    /// Most customer logins were invited by staff, who froze a copy of your name, title and phone into an
    /// invitation — which became your account — but were never written back to your Person, and the
    /// two-step create never made a role at all. This adopts the account cleanly: it only ever links a
    /// customer to a company they already have.
    /// </remarks>
    public async Task<Person?> EnsurePersonAsync(Guid userId, CancellationToken ct = default)
    {
        // Only an active customer account gets a person. Any other account yields null, which
        // SetOwnAsync reports as not allowed.
        var user = await _db.Users.SingleOrDefaultAsync(u => u.Id == userId && u.IsActive && u.UserType == UserType.Customer, ct);
        if (user is null) return null;

        // If PersonId points at a row that no longer exists, this falls through to matching by
        // email, then to creating a new person.
        if (user.PersonId is { } existing)
        {
            var linked = await _db.Persons.SingleOrDefaultAsync(p => p.Id == existing, ct);
            if (linked is not null) return linked;
        }

        if (user.CustomerId is { } company && !string.IsNullOrEmpty(user.Email))
        {
            // Both sides are lower-cased, so the email match ignores case.
            var email = user.Email.ToLowerInvariant();
            var matches = await _db.PersonCompanyRoles
                .Where(r => r.CustomerId == company && r.Person.Email != null && r.Person.Email.ToLower() == email)
                .Select(r => r.Person).Distinct().ToListAsync(ct);

            // Exactly one person with this address at this company: almost certainly them. More than one is
            // a genuine ambiguity we decline to guess. Linking them is never re-copying their details over.
            if (matches.Count == 1 && !await _db.Users.AnyAsync(u => u.PersonId == matches[0].Id && u.Id != user.Id, ct))
            {
                user.PersonId = matches[0].Id;
                // The audit entry is added before SaveChangesAsync, so it is saved together with
                // the link.
                _audit.Add("person.linked_to_account", company, nameof(Person), matches[0].Id.ToString(),
                    new { matches[0].DisplayName, user.Email, Matched = "same email" });
                await _db.SaveChangesAsync(ct);
                return matches[0];
            }
        }

        // No one to speak for: make them, the way an invitation does. The account's own address is recorded as
        // what put them there, so when this later turns out to be someone already on file, the record shows it.
        var now = _clock.GetUtcNow();
        // A display name containing '@' is passed to Split as null, so an address is never turned
        // into first and last names.
        var (first, prefix, last) = PersonNames.Split(user.DisplayName.Contains('@') ? null : user.DisplayName);
        var person = new Person
        {
            Id = Guid.NewGuid(), FirstName = first, NamePrefix = prefix, LastName = last, Email = user.Email,
            PreferredLanguage = user.Language, CreatedAt = now, UpdatedAt = now,
            UpdatedByName = user.Email,
        };
        PersonNames.Apply(person);
        _db.Persons.Add(person);
        user.PersonId = person.Id;
        // A company role is added only when the account belongs to a company. An account without
        // one gets a person with no role.
        if (user.CustomerId is { } newCompany)
            _db.PersonCompanyRoles.Add(new PersonCompanyRole { Id = Guid.NewGuid(), PersonId = person.Id, CustomerId = newCompany, Role = CompanyRole.Contact, CreatedAt = now });

        _audit.Add("person.linked_to_account", user.CustomerId, nameof(Person), person.Id.ToString(),
            new { person.DisplayName, user.Email });
        await _db.SaveChangesAsync(ct);
        return person;
    }

    /// <summary>Store this account's own photo. Returns an error message, or null on success.</summary>
    public async Task<string?> SetOwnAsync(Guid userId, IFormFile file, CancellationToken ct = default)
    {
        if (file is null || file.Length == 0) return _L["Choose an image first."];
        if (file.Length > UploadLimitBytes)
            return _L["The image must be smaller than {0} MB.", UploadLimitBytes / 1024 / 1024];

        // Virus scan the bytes the person actually chose — before shaping, which re-encodes the file and
        // so alters the very thing the scan saw. Scanning the original bytes shows we screened what they
        // sent; the stored photo is our own shaped one.
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer, ct);
        var content = buffer.ToArray();
        // The size as received, kept for the audit entry because content may be replaced by the
        // shaped bytes.
        var received = content.Length;
        var scanned = await _scan.CheckBytesAsync(content, new ScanSubject("photo", Path.GetFileName(file.FileName), null, userId, null), ct);
        if (!scanned.Allowed) return scanned.Message;

        // A jpeg, a png or a webp — those are what a browser can decode and show back.
        var type = Detect(content);
        if (type is null) return _L["Use a JPEG, PNG or WebP image."];

        // Shape it down rather than refusing a perfectly ordinary photo from a modern phone. When the codec
        // cannot decode this (some webp, a file that only *claims* to be an image), say what to do instead
        // of leaving the person to guess why their own picture was refused.
        int? width = null, height = null;
        if (_codec is not null)
        {
            var shaped = await PhotoShaping.ShapeAsync(_codec, content, MaxSide, JpegQuality, MaxBytes, ct);
            // If shaping fails, a WebP that is already within MaxBytes is stored unchanged, since
            // the codec cannot decode some WebP files. Any other undecodable file, or an oversized
            // WebP, is refused.
            if (shaped is not null) (content, type, width, height) = (shaped.Bytes, shaped.ContentType, shaped.Width, shaped.Height);
            else if (type != "image/webp" || content.Length > MaxBytes)
                return _L["We can't read this image. Try a different photo, or take a screenshot of it and upload that."];
        }
        // Without a codec, this is the only size check on the stored bytes. With a codec, it
        // catches a shaped result that still exceeds MaxBytes.
        if (content.Length > MaxBytes)
            return _L[_codec is null ? "The image must be smaller than {0} MB." : "This photo can't be made small enough. Try a different photo.", MaxBytes / 1024 / 1024];

        // The person is resolved, and possibly created, only after the file has passed every
        // check, so a rejected upload never creates a person.
        var person = await EnsurePersonAsync(userId, ct);
        if (person is null) return _L["Only you can change your own photo, from your own account."];

        var existing = await _db.PersonPhotos.SingleOrDefaultAsync(p => p.PersonId == person.Id, ct);
        // Each person has at most one photo row. It is created on the first upload and overwritten
        // after that.
        if (existing is null) _db.PersonPhotos.Add(existing = new PersonPhoto { PersonId = person.Id });

        existing.Content = content;
        existing.ContentType = type;
        existing.UpdatedAt = _clock.GetUtcNow();

        // A fresh version with every upload, so a browser is asked for a new picture only when there is one
        // and a cache keyed on the photo's URL cannot serve a stale one.
        existing.Version = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

        _audit.Add("person.photo_changed", await CustomerOfAsync(userId, ct), nameof(PersonPhoto), person.Id.ToString(),
                new { bytes = content.Length, file = type, received, width, height });

        await _db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>Remove this account's own photo. Returns whether there was one to remove.</summary>
    public async Task<bool> RemoveOwnAsync(Guid userId, CancellationToken ct = default)
    {
        // No person is created here. An account with no linked person, or one that is not a
        // customer account, simply has nothing to remove and returns false.
        var personId = await _db.Users.Where(u => u.Id == userId && u.UserType == UserType.Customer)
            .Select(u => u.PersonId).SingleOrDefaultAsync(ct);
        var photo = personId is null ? null : await _db.PersonPhotos.SingleOrDefaultAsync(p => p.PersonId == personId, ct);
        if (photo is null) return false;

        _db.PersonPhotos.Remove(photo);
        // personId is non-null here, because photo can only be non-null when personId was found.
        _audit.Add("person.photo_removed", await CustomerOfAsync(userId, ct), nameof(PersonPhoto), personId!.ToString());

        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Each person's photo version, for everyone a list is about to show. No content — the whole point is not to load it.</summary>
    public async Task<Dictionary<Guid, string>> VersionsAsync(IEnumerable<Guid> personIds, CancellationToken ct = default)
    {
        // Duplicate ids are dropped before the IN query. People without a photo are absent from
        // the result, not mapped to an empty version.
        var ids = personIds.Distinct().ToList();
        return await _db.PersonPhotos.AsNoTracking().Where(p => ids.Contains(p.PersonId))
            .Select(p => new { p.PersonId, p.Version }).ToDictionaryAsync(p => p.PersonId, p => p.Version, ct);
    }

    /// <summary>
    /// Returns null when the account has no company or does not exist, and the audit entry is then
    /// written without one.
    /// </summary>
    private Task<Guid?> CustomerOfAsync(Guid userId, CancellationToken ct) =>
        _db.Users.Where(u => u.Id == userId).Select(u => u.CustomerId).SingleOrDefaultAsync(ct);

    /// <summary>What this file <i>is</i>, from its bytes — never from the name or the MIME type it arrived with.</summary>
    public static string? Detect(ReadOnlySpan<byte> data)
    {
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];
        byte[] jpeg = [0xFF, 0xD8, 0xFF];
        if (data.StartsWith(png)) return "image/png";
        if (data.StartsWith(jpeg)) return "image/jpeg";
        // RIFF....WEBP, which is the whole test this can honestly make.
        if (data.Length >= 12 && data.StartsWith("RIFF"u8) && data.Slice(8, 4).SequenceEqual("WEBP"u8))
            return "image/webp";
        return null;
    }
}

/// <summary>One person a pick list can offer: who they are, a detail to tell them apart, whether they are linked, and whether they are deceased.</summary>
public sealed record PersonPickHit(Guid Id, string Name, string Detail, bool Linked, bool Deceased);
