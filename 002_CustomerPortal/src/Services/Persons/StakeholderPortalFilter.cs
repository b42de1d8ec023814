namespace CustomerPortal.Services.Persons;

using Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Sends a person who is only a stakeholder to <c>/Portal/MyId</c> whenever the requested page is not one of <see cref="Allowed"/>, before the page handler runs.
/// </summary>
public sealed class StakeholderPortalFilter : IAsyncPageFilter
{
    /// <summary>
    /// The pages a Stakeholder may view, by the page's <c>ViewEnginePath</c>, case-insensitively.
    /// </summary>
    public static readonly IReadOnlySet<string> Allowed = new HashSet<string>(new[]
    {
        "/Portal/MyId",
        "/Portal/Profile",
        "/Portal/UploadPicture",
        "/Portal/MyDocuments",
        "/Portal/Idin",
        "/Portal/Wwft/Return",
        "/Portal/Wwft/Callback",
        "/Portal/Wwft/Simulate",
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Handler selection needs no check; the redirect decision waits until a handler is chosen.
    /// </summary>
    public Task OnPageHandlerSelectionAsync(PageHandlerSelectedContext context) => Task.CompletedTask;

    /// <summary>
    /// Only pages whose ViewEnginePath is outside Allowed are checked, and only stakeholder-only
    /// persons are redirected.
    /// </summary>
    public async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        // The allow-list check runs first, so allowed pages never pay for the stakeholder lookup.
        if (!Allowed.Contains(context.ActionDescriptor.ViewEnginePath) && await StakeholderIds.IsStakeholderOnlyAsync(context.HttpContext))
        {
            // Setting a result without calling next skips the page handler entirely.
            context.Result = new RedirectToPageResult("/Portal/MyId");
            return;
        }

        await next();
    }
}
