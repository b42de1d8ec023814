// Where a whole intake stands — the count the practice's "files are reading in" notice
// shows ("Reading your new files — 37 of 140…"). A snapshot over one intake's files.
// Kept free of the recognition machinery (no EF, no HTTP) so the count's arithmetic is a
// plain in-memory calculation.
//
// The counts partition the intake into what's settled and what needs the operator:
// read-in progress, a filing the operator confirms, an ID check, a file that wouldn't
// resolve — and what's done. `ToFile` and `Reading` together decide whether the intake is
// read through; they're zero once it is.
namespace CustomerPortal.Services.BulkIntake;

/// <param name="IntakeId">The bulk intake this is about.</param>
/// <param name="Total">Files that arrived.</param>
/// <param name="Recognised">Reached "Ready to file" (or further).</param>
/// <param name="ToFile">Awaiting the automatic recognition / filing step.</param>
/// <param name="Reading">Awaiting the OCR over their image (the first pass).</param>
/// <param name="ToConfirm">A filing waiting on the operator to accept a suggestion, switch to
/// another case, file it on its own, or discard it.</param>
/// <param name="IdToCheck">Needs the operator to check it's in the right place (no BAI, or an
/// unsafe ID) before it can file.</param>
/// <param name="NotFiled">Couldn't be worked out — not an image to read, or the employer
/// couldn't be matched to an account.</param>
public sealed record BulkRecognitionProgress(
    Guid IntakeId,
    int Total,
    int Recognised,
    int ToFile,
    int Reading,
    int ToConfirm,
    int IdToCheck,
    int NotFiled)
{
    /// <summary>Files waiting on the operator — a suggestion to accept or change, an ID to
    /// check, or a file that wouldn't resolve. Zero when the intake needs nothing more.</summary>
    public int WaitingOnYou => ToConfirm + IdToCheck + NotFiled;

    /// <summary>True once the whole intake is read through — nothing still being worked out.</summary>
    public bool Done => ToFile == 0 && Reading == 0;

    /// <summary>How far through the intake is, 0–100 (an empty intake reads as complete).</summary>
    public int Percent => Total == 0 ? 100 : Math.Clamp(Recognised * 100 / Total, 0, 100);
}
