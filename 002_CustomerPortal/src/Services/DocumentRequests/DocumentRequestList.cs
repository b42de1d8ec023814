namespace CustomerPortal.Services.DocumentRequests;

/// <summary>
/// A staff list of requests as the request table shows it: the rows, the day that decides what is
/// overdue, where its actions return to, whether a person column is shown, and whether the
/// back-office actions are offered.
/// </summary>
public sealed record DocumentRequestList(
    List<DocumentRequestRow> Rows, DateOnly Today, string? ReturnUrl,
    bool ShowPerson = false, bool BackOfficeAdmin = false);
