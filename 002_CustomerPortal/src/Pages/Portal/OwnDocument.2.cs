namespace CustomerPortal.Pages.Portal;

/// <summary>One of the customer's uploaded documents.</summary>
public sealed record OwnDocument(string FileName, DateTimeOffset UploadedAt, long SizeBytes, string Company);
