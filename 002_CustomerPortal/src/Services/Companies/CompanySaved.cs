namespace CustomerPortal.Services.Companies;

/// <summary>What a company's editing in portal took effect as.</summary>
public sealed record CompanySaved(
    List<string> Changes,
    Dictionary<string, string> Errors,
    bool BankChangePending = false,
    LegalFormChange? LegalFormChanged = null,
    string? FolderMessage = null)
{
    /// <summary>
    /// Ok depends only on Errors; a pending bank change or a folder message still counts as
    /// success.
    /// </summary>
    public bool Ok => Errors.Count == 0;
}
