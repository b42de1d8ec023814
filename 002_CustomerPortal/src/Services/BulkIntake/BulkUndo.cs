namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// What Undo will take back and what it will keep, for the notice on the review page (§42.10).
/// </summary>
public sealed record BulkUndoPreview(
    /// <summary>Taken back: a filed attachment, or a link on one that was already there.</summary>
    IReadOnlyList<BulkUndoLine> Remove,

    /// <summary>Kept on purpose: something happened to the attachment after this intake.</summary>
    IReadOnlyList<BulkUndoLine> Keep,

    /// <summary>
    /// Kept, but worth a look: something touched the attachment sets without leaving a file
    /// link behind, so Undo cannot tell whether this intake also wrote there.
    /// </summary>
    IReadOnlyList<BulkUndoLine> Check,

    /// <summary>
    /// True when the lines come from the audit log, false when the preview is reconstructed from
    /// what is still there.
    /// </summary>
    bool FromAuditLog,

    int LinkedDocuments)
{
    /// <summary>
    /// Only Remove counts: an Undo that would only keep or ask for a check takes nothing back.
    /// </summary>
    public bool Anything => Remove.Count > 0;
}

/// <summary>
/// One line of a preview: what is there or changed (Kind to Text), and the why behind it. Why is
/// null for a line that is only what was found, without a finding behind it.
/// </summary>
public sealed record BulkUndoLine(string Kind, Guid TargetId, string Text, string? Why = null);
