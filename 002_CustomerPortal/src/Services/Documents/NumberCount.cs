using CustomerPortal.Data;

namespace CustomerPortal.Services.Documents
{
    /// <summary>
    /// Represents a document number with its count and type information.
    /// </summary>
    public sealed record NumberCount(DocumentNumber Number, int Count, string? Type = null, string? Category = null);
}
