namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Sha256 and Bytes describe the expected package contents, kept next to its version and license.
/// </summary>
public sealed record PaddlePackage(
    string Id,
    string Version,
    string Sha256,
    long Bytes,
    string License);

/// <summary>Wat bij peiling naar de gebruiker terugkomt; geen pad, geen job-Id's.</summary>
public sealed record PaddleOcrState(
    string Status,
    long Done,
    long Total,
    string? Error,
    bool Enabled = false,
    bool AllDocuments = false);
