using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using CustomerPortal.Services.DnsCheck;

namespace CustomerPortal.Pages.Admin.DnsCheck;

[Authorize(Policy = "Admin")]
public class IndexModel : PageModel
{
    private readonly EmailDnsCheck _check;

    public IndexModel(EmailDnsCheck check)
    {
        _check = check;
    }

    /// <summary>
    /// Set by OnGetAsync before rendering. The page reads it without a null check, so any added
    /// handler must set it too.
    /// </summary>
    public DnsCheckReport Report { get; private set; } = null!;

    public async Task OnGetAsync(CancellationToken ct)
    {
        // A DNS server that doesn't answer must not keep the page waiting;
        // the check is given up after 30 seconds.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        Report = await _check.RunAsync(timeout.Token);
    }
}
