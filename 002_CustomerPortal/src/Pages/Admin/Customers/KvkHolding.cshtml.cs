using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Kvk;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Customers;

/// <summary>The holding check's confirmation page. Opening it reads nothing; the employee posts the
/// extract, sees what reading it said, and then accepts or declines the holding.</summary>
[RequestSizeLimit(16 * 1024 * 1024)]
[RequestFormLimits(MultipartBodyLengthLimit = 16 * 1024 * 1024)]
[CompanyScope]
public class KvkHoldingModel(AppDbContext db, KvkHoldings holdings, PersonAccounts accounts) : PageModel
{
    /// <summary>The company whose holding the extract checks.</summary>
    [BindProperty(SupportsGet = true)]
    public Guid Id { get; set; }

    /// <summary>The page to return to — the management details.</summary>
    [BindProperty(SupportsGet = true)]
    public string? ReturnUrl { get; set; }

    /// <summary>What reading the extract said; null when nothing has been read.</summary>
    public KvkHoldings.ExtractRead? Read { get; private set; }

    /// <summary>
    /// Only a local return URL is followed; otherwise the company's structure page is used, and
    /// LocalRedirect relies on this being local.
    /// </summary>
    public string BackUrl => ReturnUrl is { } back && Url.IsLocalUrl(back)
        ? back
        : Url.Page("Structure", new { id = Id })!;

    /// <summary>Nothing to show on a get: back to the details page.</summary>
    public IActionResult OnGet() => LocalRedirect(BackUrl);

    /// <summary>Accept the holding the extract named.</summary>
    public async Task<IActionResult> OnPostYesAsync(string? kvk, bool? client)
    {
        if (await RefusedAsync() is { } denied)
        {
            return denied;
        }
        // kvk and client come from the posted form; the holding service decides what they mean and
        // returns the outcome.
        var outcome = await holdings.AcceptAsync(Id, kvk, client, await ActorAsync(), HttpContext.RequestAborted);
        return Done(outcome);
    }

    /// <summary>Decline the holding the extract named, with the holding filled in instead, if any.</summary>
    public async Task<IActionResult> OnPostNoAsync(string? kvk, string? name)
    {
        if (await RefusedAsync() is { } denied)
        {
            return denied;
        }
        var outcome = await holdings.DeclineAsync(Id, kvk, name, await ActorAsync(), HttpContext.RequestAborted);
        return Done(outcome);
    }

    /// <summary>Read the posted extract and show what it said, waiting for the question to be
    /// answered.</summary>
    public async Task<IActionResult> OnPostExtractAsync(IFormFile? file)
    {
        if (await RefusedAsync() is { } denied)
        {
            return denied;
        }
        var read = await holdings.ReadExtractAsync(Id, file, HttpContext.RequestAborted);
        // A read error goes back to the return page as an error, and the question is never asked.
        if (read.Error is { } error)
        {
            TempData["Error"] = error;
            return LocalRedirect(BackUrl);
        }
        // The question is shown only when the extract named a company the signed-in person may
        // also manage; otherwise only the read's message goes back.
        if (read.Payload is null || read.CompanyId is not { } company || !await accounts.MayManageAsync(User, company))
        {
            TempData["Message"] = read.Message;
            return LocalRedirect(BackUrl);
        }
        Read = read;
        return Page();
    }

    /// <summary>The disposition's outcome as the page's result: the message back on the details page,
    /// as a message or an error.</summary>
    private IActionResult Done(StructureEditor.Outcome outcome)
    {
        // An empty message sets no TempData, so the return page shows no banner.
        if (outcome.Message.Length > 0)
        {
            TempData[outcome.Ok ? "Message" : "Error"] = outcome.Message;
        }
        return LocalRedirect(BackUrl);
    }

    /// <summary>The company exists and the signed-in person may manage it.</summary>
    private async Task<IActionResult?> RefusedAsync()
    {
        // Existence is checked first so an unknown company gives NotFound rather than Forbid.
        if (!await db.Customers.AsNoTracking().AnyAsync(c => c.Id == Id))
        {
            return NotFound();
        }
        return await accounts.MayManageAsync(User, Id) ? null : Forbid();
    }

    /// <summary>The signed-in person, as the actor of the change.</summary>
    private async Task<ProfileActor> ActorAsync()
    {
        // This throws when the name identifier claim is missing; it runs only after RefusedAsync
        // has let the person through.
        var me = Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);
        var name = await db.Users.AsNoTracking().Where(u => u.Id == me).Select(u => u.DisplayName)
            .SingleOrDefaultAsync() ?? User.Identity?.Name ?? "";
        return new ProfileActor(me, name, false);
    }
}
