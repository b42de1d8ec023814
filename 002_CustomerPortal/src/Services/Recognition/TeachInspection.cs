/*
 * Immutable records hold a field's key and kind, a template field's anchor and page geometry, and
 * a read result with facts, an optional year, keys and blocks.
 */
using System.Text.Json;

namespace CustomerPortal.Services.Recognition;

public sealed record TeachField(string Key, string Kind, IReadOnlyList<string>? Types = null);

/// <summary>
/// H is optional and stays 0 when callers omit it.
/// </summary>
public sealed record TemplateField(string Key, string Anchor, string Where,
    int Page, double X, double Y, double W, double Dx, double Dy, int Words,
    double H = 0);

public sealed record LearnedRead(Dictionary<string, string> Facts, int? Year,
    IReadOnlyList<string> Keys)
{
    /// <summary>Per-field read records.</summary>
    public IReadOnlyList<BlockRead> Blocks { get; init; } = Array.Empty<BlockRead>();
}
