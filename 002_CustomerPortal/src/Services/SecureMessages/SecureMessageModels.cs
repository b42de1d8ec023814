/*
 * Immutable records carrying a secure message's author, the draft to send with its uploaded
 * attachments, the send outcome, and contact dropdown options.
 */
using CustomerPortal.Data;
using Microsoft.AspNetCore.Http;

namespace CustomerPortal.Services.SecureMessages;

public sealed record SecureAuthor(
    SecureAuthorKind Kind, Guid? UserId, string? Name, Guid? RecipientId = null);

public sealed record SecureMessageDraft(
    Guid CustomerId,
    SecureAudience Audience,
    string Subject,
    string Html)
{
    // Audience-depending fields:
    public IReadOnlyList<Guid> ContactUserIds { get; init; } = [];
    public Guid? ExternalContactId { get; init; }

    public string? OneOffName { get; init; }
    public string? OneOffEmail { get; init; }
    public string? OneOffMobile { get; init; }
    public string? OneOffOrganisation { get; init; }

    public bool ClientConsent { get; init; }

    public int? ExpiresInDays { get; init; }

    /// <summary>
    /// Defaults to an empty list, so callers can enumerate attachments without a null check.
    /// </summary>
    public IReadOnlyList<IFormFile> Files { get; init; } = [];
}

/// <summary>
/// Ok depends only on Error being null, so a result with no error counts as success even when
/// MessageId is null.
/// </summary>
public sealed record SendResult(Guid? MessageId, string? Error)
{
    public bool Ok => Error is null;
}

/// <summary>Option for contact dropdowns.</summary>
public sealed record ContactChoice(Guid UserId, string Name, string? Email);
