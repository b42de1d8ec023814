namespace CustomerPortal.Services.Persons;

/// <summary>
/// A note that an auto-invite was handled for a specific person.
/// </summary>
public sealed record AutoInviteNote(Guid CustomerId, Guid PersonId, string Person, string Company, string Kind, string? Error = null);
