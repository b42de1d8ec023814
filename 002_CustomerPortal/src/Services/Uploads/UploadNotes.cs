using System.Text;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Uploads;

/// <summary>A note anywhere a note is shown, shaped the way a customer needs it.</summary>
public record UploadNoteView(Guid Id, string Text, string AuthorName, DateTimeOffset CreatedAt);

/// <summary>A message in the feed, with the archives it was sent with.</summary>
public record UploadNoteGroup(UploadNoteView Note, List<(Guid UploadId, string FileName)> Files);

/// <summary>
/// Writes and reads the one note that rides with an upload: the sentence that says what the
/// files are and any detail that is not in the folder's name.
/// </summary>
public class UploadNotes(AppDbContext db, TimeProvider clock, IStringLocalizer<SharedResource> L)
{
    /// <summary>
    /// Make the message safe to show, and nothing more. Normalise line endings, turn tabs
    /// into spaces, strip control characters and the invisible direction marks, trim
    /// trailing whitespace from each line and cap blank runs at one, then trim the ends;
    /// empty comes back as null.
    /// </summary>
    public static string? Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Turning every line ending into "\n" first means "\r" never reaches the control-character
        // filter, so line breaks are kept.
        var s = text.ReplaceLineEndings("\n");
        var b = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (c == '\n')
            {
                b.Append(c);
            }
            else if (c == '\t')
            {
                b.Append(' ');
            }
            else if (!char.IsControl(c) && !IsDirectionControl(c))
            {
                b.Append(c);
            }
        }
        // Trailing spaces are trimmed before the blank-run check, so a line holding only spaces or
        // tabs counts as blank; "a\n\n\n\nb" becomes "a\n\nb".
        var lines = b.ToString().Split('\n').Select(l => l.TrimEnd()).ToList();
        var joined = new List<string>();
        foreach (var line in lines)
        {
            if (line.Length == 0 && joined.Count > 0 && joined[^1].Length == 0)
            {
                continue;
            }
            joined.Add(line);
        }
        // The final Trim also drops leading spaces on the first line and any blank lines at either
        // end.
        var result = string.Join('\n', joined).Trim();
        // Text made only of control or direction characters passes the first check yet ends empty
        // here, and comes back as null.
        return result.Length > 0 ? result : null;
    }

    private static bool IsDirectionControl(char c) =>
        c is '\u200E' or '\u200F' or '\u061C' or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069');

    /// <summary>
    /// Write the one note. Empty is refused, because a message with nothing in it should not
    /// be one, and a message has a ceiling of 1000 characters.
    /// </summary>
    public async Task<UploadNote> CreateAsync(Customer customer, Guid userId, string? text, CancellationToken ct = default)
    {
        var clean = Clean(text)
            ?? throw new UploadException(400, L["Type a message, or leave the box empty."], "note_empty");
        // The limit applies to the cleaned text, so stripped characters and collapsed blank lines
        // do not count toward the 1000.
        if (clean.Length > 1000)
        {
            throw new UploadException(400, L["The message can be at most {0} characters.", 1000], "note_too_long");
        }
        var note = new UploadNote
        {
            Id = Guid.NewGuid(),
            CustomerId = customer.Id,
            UserId = userId,
            Text = clean,
            CreatedAt = clock.GetUtcNow(),
        };
        db.UploadNotes.Add(note);
        await db.SaveChangesAsync(ct);
        return note;
    }

    /// <summary>
    /// Find a message by the hand that sent it, for the same check the other writes make,
    /// so a form that carries someone else's id gets nothing back rather than someone
    /// else's message.
    /// </summary>
    public async Task<UploadNote> FindAsync(Guid customerId, Guid userId, Guid noteId, CancellationToken ct = default) =>
        await db.UploadNotes.AsNoTracking()
            .SingleOrDefaultAsync(n => n.Id == noteId && n.CustomerId == customerId && n.UserId == userId, ct)
        ?? throw new UploadException(400, L["Your message could not be found. Reload the page and try again."], "note_not_found");

    /// <summary>
    /// The message each of a set of uploads travels with, keyed by the upload's id, one
    /// query for the set. Uploads with no message have no entry.
    /// </summary>
    public static async Task<Dictionary<Guid, UploadNoteView>> ForUploadsAsync(AppDbContext db, IEnumerable<Guid> uploadIds, CancellationToken ct = default)
    {
        var ids = uploadIds.ToList();
        // An empty id list yields an empty dictionary. Each upload carries at most one note, so
        // ToDictionary cannot meet a duplicate key here.
        var rows = await db.Uploads.Where(u => ids.Contains(u.Id) && u.UploadNoteId != null)
            .Join(db.UploadNotes, u => u.UploadNoteId, n => n.Id,
                (u, n) => new { UploadId = u.Id, n.Id, n.Text, Author = n.User!.Email, n.CreatedAt })
            .ToListAsync(ct);
        return rows.ToDictionary(r => r.UploadId, r => new UploadNoteView(r.Id, r.Text, r.Author, r.CreatedAt));
    }

    /// <summary>
    /// The notes that rode with a customer's archives, newest first, at most <paramref name="max"/>.
    /// A message is shown once and covers all the files it went with, ordered by name.
    /// </summary>
    public static async Task<List<UploadNoteGroup>> ForCustomerAsync(AppDbContext db, Guid customerId, int max = 20, CancellationToken ct = default)
    {
        var rows = await db.Uploads.Where(u => u.CustomerId == customerId && u.UploadNoteId != null)
            .Join(db.UploadNotes, u => u.UploadNoteId, n => n.Id,
                (u, n) => new { UploadId = u.Id, u.FileName, n.Id, n.Text, Author = n.User!.Email, n.CreatedAt })
            .ToListAsync(ct);
        // Rows are one per upload, so a message sent with several archives appears several times;
        // grouping by note id collapses them, and Text, Author and CreatedAt are the same in every
        // row of a group, so First() is enough.
        return rows.GroupBy(r => r.Id)
            .Select(g => new UploadNoteGroup(
                new UploadNoteView(g.Key, g.First().Text, g.First().Author, g.First().CreatedAt),
                g.OrderBy(r => r.FileName, StringComparer.OrdinalIgnoreCase)
                    .Select(r => (r.UploadId, r.FileName)).ToList()))
            .OrderByDescending(g => g.Note.CreatedAt)
            .Take(max).ToList();
    }

    /// <summary>
    /// Drop the messages older than the cutoff that no upload carries and no pending
    /// session still waits on, so an abandoned form does not leave one behind.
    /// </summary>
    public static Task<int> PurgeUnusedAsync(AppDbContext db, DateTimeOffset before, CancellationToken ct = default) =>
        db.UploadNotes
            .Where(n => n.CreatedAt < before
                && !db.Uploads.Any(u => u.UploadNoteId == n.Id)
                && !db.UploadSessions.Any(s => s.UploadNoteId == n.Id && s.Status == UploadStatus.Uploading))
            .ExecuteDeleteAsync(ct);
}
