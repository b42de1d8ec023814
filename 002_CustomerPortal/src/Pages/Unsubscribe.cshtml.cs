using CustomerPortal.Services.Mailings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.RateLimiting;

namespace CustomerPortal.Pages;

/// <summary>
/// The unsubscribe link of a newsletter: shows whose address it is and, on the button, opts it
/// out of every newsletter. No sign-in; the token in the link is the recipient's.
/// </summary>
[AllowAnonymous, EnableRateLimiting("auth")]
public class UnsubscribeModel(MailingOptOuts optOuts) : PageModel
{
    [FromRoute]
    public string Token { get; set; } = "";

    /// <summary>The address the link was sent to; null when the link is not valid.</summary>
    public string? Email { get; private set; }

    public bool Done { get; private set; }

    public bool AlreadyUnsubscribed { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        if (await optOuts.FindByTokenAsync(Token, ct) is { } recipient)
        {
            Email = recipient.Email;
            AlreadyUnsubscribed = await optOuts.IsOptedOutAsync(recipient.Email, ct);
        }
    }

    public async Task OnPostAsync(CancellationToken ct)
    {
        if (await optOuts.FindByTokenAsync(Token, ct) is not { } recipient)
            return;
        Email = recipient.Email;
        Done = await optOuts.UnsubscribeAsync(recipient.Email, MailingOptOuts.SourceLink, recipient.CustomerId, ct);
        AlreadyUnsubscribed = !Done;
    }
}
