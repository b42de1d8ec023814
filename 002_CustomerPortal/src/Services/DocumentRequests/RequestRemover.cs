namespace CustomerPortal.Services.DocumentRequests;

using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// What removing a request is about to do, before it happens: which request, for which
/// customer, and how many items and files it deletes.
/// </summary>
public sealed record RequestRemovalPreview(
    Guid BatchId,
    Guid CustomerId,
    string CustomerName,
    string Title,
    DateTimeOffset CreatedAt,
    string? CreatedByName,
    int Items,
    int Files);

/// <summary>
/// What a removal did, and which files could not be deleted.
/// </summary>
public sealed record RequestRemovalResult(int Requests, int Items, int FilesDeleted, IReadOnlyList<string> FileErrors);
