using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.SecureMessages;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Portal.Messages;

/// <summary>
/// The client's secure messages: the threads in which the signed-in contact is a recipient, of
/// the companies linked to them, most recently active first.
/// </summary>
public class IndexModel(CurrentCustomer currentCustomer, SecureMessageService messages) : PageModel
{
    public List<InboxRow> Rows { get; private set; } = [];

    public async Task OnGetAsync(CancellationToken ct)
    {
        var me = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        var companies = (await currentCustomer.ContactCompaniesAsync(ct)).Select(c => c.Id).ToList();
        Rows = await messages.InboxAsync(r => r.UserId == me && r.Kind == SecureRecipientKind.Contact
            && companies.Contains(r.Message.CustomerId), 100, ct);
    }
}
