using System.Collections.Generic;

namespace CustomerPortal.Services.Recognition;

/// <summary>What the picture editor of one field or table is drawn from.</summary>
public sealed record PictureEditorView(
    string Key,
    string Source,
    PictureEdit Edit,
    string Action,
    IReadOnlyDictionary<string, string> Hidden,
    string? FailedText = null,
    string? CanvasClass = null);
