using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// What came back from sending an invitation: an error, or the invitation and its link.
/// </summary>
public sealed record PersonInviteResult(string? Error, Invitation? Invitation = null, string? Link = null);
