/*
 * Builds the staff list of secure messages. It resolves the signed-in user's scope first, then
 * fetches at most 100 message rows within it and wraps them with the customer column shown and the
 * current UTC time.
 */
using CustomerPortal.Services;
using CustomerPortal.Services.SecureMessages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.Messages;

/// <summary>The staff overview: the latest conversations of the customers within the
/// signed-in user's scope.</summary>
public class IndexModel : PageModel
{
    private readonly SecureMessageService _messages;
    private readonly StaffScopes _scopes;
    private readonly TimeProvider _clock;

    public IndexModel(SecureMessageService messages, StaffScopes scopes, TimeProvider clock) =>
        (_messages, _scopes, _clock) = (messages, scopes, clock);

    public SecureMessageListModel List { get; private set; } = default!;
    /// <summary>
    /// Filled from the TempData key Notice, which the Message page sets just before redirecting
    /// here after a deletion.
    /// </summary>
    [TempData] public string? Notice { get; set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        var scope = await _scopes.ForAsync(User, ct);
        var rows = await _messages.ForScopeAsync(scope, 100, ct);
        List = new SecureMessageListModel(rows, ShowCustomer: true, _clock.GetUtcNow());
    }
}
