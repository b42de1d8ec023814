using CustomerPortal.Data;

namespace CustomerPortal.Services.Recognition;

/// <summary>A learned layout, its match strength, and everything readable from it.</summary>
public sealed record LearnedMatch(RecognitionTemplate Template, int Score, LearnedRead Read);

/// <summary>
/// The outcome of teaching one field: the field, the value read for it, and the layout.
/// </summary>
public sealed record TaughtResult(string Field, string? Value, RecognitionTemplate Template);
