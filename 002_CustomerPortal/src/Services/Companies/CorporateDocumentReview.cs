namespace CustomerPortal.Services.Companies;

public sealed record CorporateChoice(
    string Value,
    string Label);

public sealed record CorporateProposal(
    string Key,
    string Name,
    string What,
    string Now,
    CorporateProposalState State,
    IReadOnlyList<CorporateChoice> Choices,
    string Choice,
    bool AskClient = false,
    string? Note = null);

public sealed record CorporateDocumentReview(
    string Type,
    string FileName,
    string CompanyName,
    string KvkNumber,
    string OtherCompany,
    List<CorporateProposal> Rows,
    List<(string Label, string Value)> Facts)
{
    /// <summary>
    /// Counts only proposals in the Open or Check state as still open; every other state,
    /// including any added later, is left out of the count.
    /// </summary>
    public int Open => Rows.Count(r => r.State is CorporateProposalState.Open
        or CorporateProposalState.Check);
}

public sealed record CorporateDocumentSource(
    string Type,
    string FileName,
    string Text);

/// <summary>
/// Open is nullable, so a file with no count stays distinct from one with zero open proposals.
/// </summary>
public sealed record CorporateDocumentFile(
    string Type,
    string FileName,
    Guid? UploadId,
    Guid? BulkItemId,
    int? Open);
