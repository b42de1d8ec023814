using CustomerPortal.Data;

namespace CustomerPortal.Services.DocumentRequests;

/// <summary>
/// One request in a staff list, with its customer's name, the files that came in for it, and the
/// title and period of its batch.
/// </summary>
public sealed record DocumentRequestRow(
    DocumentRequest Request, string CustomerName, List<DocumentRequestUpload> Files,
    string? BatchTitle, string? PeriodKey, string? PersonName);
