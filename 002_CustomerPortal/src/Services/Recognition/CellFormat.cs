/*
 * Immutable value pairing a format kind with optional flags, all off by default.
 */
namespace CustomerPortal.Services.Recognition;

internal sealed record CellFormat(
    FormatKind Kind,
    int Decimals = 0,
    bool Thousands = false,
    bool Euro = false,
    bool WithTime = false,
    bool Seconds = false);
