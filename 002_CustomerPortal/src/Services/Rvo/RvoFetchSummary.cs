/*
 * Holds a success flag, five counts and an error message.
 */
namespace CustomerPortal.Services.Rvo;

public sealed record RvoFetchSummary(bool Ok, int Pages, int Seen, int New, int Changed,
    int NewMatches, string Error);
