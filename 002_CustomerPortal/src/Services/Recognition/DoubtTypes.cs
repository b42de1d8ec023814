using CustomerPortal.Data;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// One actionable uncertainty. The compound of the recognition result
/// and its best-effort document row, collapsed to what the queue shows.
///
/// Source distinguishes the two uncertainty tables: queued disambiguation
/// (resolvable in the app) and manual-review attempts (needs a human in
/// Zoho). Only "queued" is actionable here; manual items are counted,
/// not worked.
///
/// SenderKey/SenderName carry who the mail is from, taken from the same
/// Zoho payload that delivered the file. Unlike intake emails, the Zoho
/// documents view never returns the sender string for documents, so this
/// is only known while the callback is running. It groups one delivery
/// batch; it is not a file registry and is not shown as a field.
/// </summary>
public sealed record DoubtItem(
    string Source,
    Guid Id,
    string FileName,
    Guid? CustomerId,
    string CustomerName,
    string Reason,
    string? Type,
    int? Confidence,
    IReadOnlyList<string> Missing,
    string? SenderKey,
    string? SenderName,
    DateTimeOffset At,
    bool Skipped)
{
    /// <summary>How many of the queue's items share this sender. One is
    /// the item itself; more means the office mailed several statements
    /// in one batch, and resolving one by hand does not resolve the rest.</summary>
    public int SameSender { get; init; } = 1;
}

/// <summary>
/// The current pending queue plus how much was worked today, so the
/// surface has its denominator without a second round trip and a restart
/// does not reset its own measure.
/// </summary>
public sealed record DoubtQueue(IReadOnlyList<DoubtItem> Items, int DoneToday)
{
    /// <summary>
    /// Remaining is always the length of Items, so it counts every listed entry, including those
    /// marked Skipped and each of several sharing one sender. It never subtracts DoneToday, which
    /// is kept apart: with 7 items and DoneToday of 3, Remaining is 7 and the day's total is 10. An
    /// empty Items gives 0.
    /// </summary>
    public int Remaining => Items.Count;
}

/// <summary>
/// A resolved doubt ready to go through Process. Wraps the queue row
/// together with its recognition row, the intake it belongs to and the
/// stored file path.
///
/// Job is null only if the recognition row vanished between the resolve
/// write and the build fetch; Process ignores it then, same as a confirm
/// against a missing row.
/// </summary>
public sealed record DoubtDocument(DoubtItem Item, DocumentRecognition? Job, Guid? IntakeId, string? FilePath);
