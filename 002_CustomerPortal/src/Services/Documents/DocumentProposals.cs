using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Documents;

/// <summary>
/// The client's move in the file picker: they propose what one of their company's own documents is. It changes
/// nothing else on the upload than the proposed category and, for "other", the client's short description.
/// </summary>
public class DocumentProposals
{
    public const int NoteMax = 500;

    private readonly AppDbContext _db;
    private readonly AuditLog _audit;
    private readonly IStringLocalizer<SharedResource> _L;

    public DocumentProposals(AppDbContext db, AuditLog audit, IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _audit = audit;
        _L = L;
    }

    /// <summary>Null when the proposal stands. Only the company's own files can carry one: someone else's
    /// file and a private person's upload are not its to guess at.</summary>
    public async Task<string?> ProposeCategoryAsync(Guid customerId, Guid uploadId, string category, string? note,
        string byName, CancellationToken ct = default)
    {
        // Matching on customer and a null private person in the query means another company's file
        // or a private upload looks just like a missing one.
        var upload = await _db.Uploads.SingleOrDefaultAsync(
            u => u.Id == uploadId && u.CustomerId == customerId && u.PrivatePersonId == null, ct);
        if (upload is null || !DocumentCategories.IsKnown(category))
            return _L["This file or document is not part of your onboarding."];
        // Trims and drops control characters; whitespace-only input counts as no note at all.
        var clean = string.IsNullOrWhiteSpace(note)
            ? null
            : new string(note.Trim().Where(c => !char.IsControl(c)).ToArray());
        // Cut after cleaning, so at most NoteMax (500) characters are stored: a 600-character note
        // keeps its first 500.
        clean = clean is not null && clean.Length > NoteMax ? clean[..NoteMax] : clean;
        // Only "other" needs a description; for any other category the note is dropped below.
        if (category == "other" && clean is null)
            return _L["Describe in a few words what the document is."];

        upload.ClientCategory = category;
        upload.ClientCategoryNote = category == "other" ? clean : null;
        // The audit entry records only whether a note was kept, not its text.
        _audit.Add("document.category_proposed", customerId, nameof(Upload), upload.Id.ToString(),
            new { upload.FileName, category, note = upload.ClientCategoryNote is not null }, by: byName);
        await _db.SaveChangesAsync(ct);
        return null;
    }
}
