using CustomerPortal.Data;

namespace CustomerPortal.Services;

/// <summary>Result of sending one invitation: the invitation and its link.</summary>
public record SentInvitation(Invitation Invitation, string Link);

/// <summary>
/// Sending and replacing manager and admin invitations. Replacing a manager's
/// open invitation revokes the earlier one, so a resend cannot leave two
/// mail links live to the same address.
///
/// When requested, the invitation mail is queued and the change saved.
/// </summary>
public class ManagerInvitations
{
    private readonly AppDbContext _db;
    private readonly InvitationService _invitations;
    private readonly Notifier _notifier;

    public ManagerInvitations(AppDbContext db, InvitationService invitations, Notifier notifier)
    {
        _db = db;
        _invitations = invitations;
        _notifier = notifier;
    }

    /// <param name="openInvitationId">The open invitation that sits where this one is about to go
    /// — revoked first.</param>
    /// <param name="language">The invitee's language.</param>
    /// <param name="sendEmail">True queues the invitation mail.</param>
    public async Task<SentInvitation> InviteManagerAsync(AccountManager manager,
        Guid? openInvitationId, string? language, Guid createdBy, HttpRequest request,
        bool sendEmail, CancellationToken ct = default)
    {
        // Revoking before creating keeps only one open link per manager; if creation then fails,
        // the manager is left with no open invitation rather than two.
        if (openInvitationId is { } open)
            await _invitations.RevokeAsync(open, ct);

        var created = await _invitations.CreateAsync(InvitationKind.Manager, null,
            manager.Email, manager.DisplayName, createdBy, manager.Id, language, ct);

        return await SendAsync(created, request, sendEmail, ct);
    }

    /// <param name="language">The invitee's language.</param>
    /// <param name="sendEmail">True queues the invitation mail.</param>
    public async Task<SentInvitation> InviteAdminAsync(string email, string? displayName,
        string? language, Guid createdBy, HttpRequest request, bool sendEmail, CancellationToken ct = default)
    {
        // Admin invitations pass no manager id and revoke nothing, so resending one leaves earlier
        // admin links live.
        var created = await _invitations.CreateAsync(
            InvitationKind.Admin, null, email, displayName, createdBy, language: language, ct: ct);

        return await SendAsync(created, request, sendEmail, ct);
    }

    private async Task<SentInvitation> SendAsync(CreatedInvitation created, HttpRequest request,
        bool sendEmail, CancellationToken ct)
    {
        // The link is built from the incoming request and the raw token, and is returned whether
        // or not mail is sent, so the caller can hand it out directly.
        var link = _invitations.BuildLink(request, created.Token);
        if (sendEmail)
        {
            // Queuing adds to the context, so the save below persists the queued mail; without
            // sendEmail nothing is saved here.
            await _notifier.QueueInvitationAsync(created.Invitation, link, ct);
            await _db.SaveChangesAsync(ct);
        }

        return new SentInvitation(created.Invitation, link);
    }
}
