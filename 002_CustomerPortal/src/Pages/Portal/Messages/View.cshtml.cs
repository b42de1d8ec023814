using CustomerPortal.Data;
using CustomerPortal.Pages.Shared;
using CustomerPortal.Services;
using CustomerPortal.Services.SecureMessages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.Security.Claims;

namespace CustomerPortal.Pages.Portal.Messages;

public class ViewModel(AppDbContext db, CurrentCustomer currentCustomer, SecureMessageService messages,
                       PortalLinks links, IStringLocalizer<SharedResource> L) : SecureThreadPageModel(messages, links, L)
{
    [FromRoute]
    public Guid Id { get; set; }

    private Guid Me => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    /// <summary>
    /// The author's name and id come from the recipient row, not from the user record.
    /// </summary>
    protected override SecureAuthor Author => new(SecureAuthorKind.Client, Me, Recipient.Name, Recipient.Id);

    // The thread is found via the recipient row, which means a message of another contact cannot be
    // reached (not even with a guessed id), and only when the contact's company is linked too.
    protected override async Task<(SecureMessage Message, SecureMessageRecipient Recipient)?> FindAsync(CancellationToken ct)
    {
        var me = Me;
        // SingleOrDefaultAsync throws if one contact has two contact rows on the same message.
        var recipient = await db.SecureMessageRecipients.Include(r => r.Message)
            .SingleOrDefaultAsync(r => r.MessageId == Id && r.UserId == me && r.Kind == SecureRecipientKind.Contact, ct);

        // A recipient row alone is not enough. The message's company must still be among the
        // contact's linked companies.
        if (recipient?.Message is null
            || (await currentCustomer.ContactCompaniesAsync(ct)).All(c => c.Id != recipient.Message.CustomerId))
        {
            return null;
        }

        return (recipient.Message, recipient);
    }
}
