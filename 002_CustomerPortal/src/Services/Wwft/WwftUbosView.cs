using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// What the ownership question needs: a derived list to check, not a picker.
/// </summary>
public sealed record WwftUbosView(IReadOnlyList<UboCandidate> Ubos, bool? Correct, string? Changes);
