using PdfSharp.Pdf.IO;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Result of parsing a KvK uittreksel. <see cref="LooksLikeExtract"/> is true only when the
/// text shows real KvK extract markers, so random PDFs are rejected.
/// </summary>
public sealed record KvkExtract(
    string? KvkNumber, string? CompanyName, string? LegalForm,
    IReadOnlyList<KvkExtractEntry> Entries, bool LooksLikeExtract)
{
    /// <summary>Fully parsed structured company record; <see cref="KvkNumber"/> /
    /// <see cref="CompanyName"/> / <see cref="LegalForm"/> stay as convenience mirrors.</summary>
    public KvkExtractCompany Company { get; init; } = new();

    /// <summary>0..n establishments.</summary>
    public IReadOnlyList<KvkExtractBranch> Branches { get; init; } = [];

    /// <summary>Date the extract itself was printed ("UITTREKSEL UIT ... KvK op 12 maart 2026").</summary>
    public DateOnly? ExtractDate { get; init; }

    /// <summary>True when the KvK number has no suffix.</summary>
    public bool IsOldFormat { get; init; }

    /// <summary>
    /// Not set by the constructor; stays null unless set through an initializer.
    /// </summary>
    public string? SourceName { get; init; }

    /// <summary>
    /// Prefers the first branch marked IsMain, otherwise the first branch listed. It is null only
    /// when Branches is empty.
    /// </summary>
    public KvkExtractBranch? MainBranch =>
        Branches.FirstOrDefault(b => b.IsMain) ?? Branches.FirstOrDefault();
}
