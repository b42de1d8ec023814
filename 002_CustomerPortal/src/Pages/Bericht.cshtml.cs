using CustomerPortal.Data;
using CustomerPortal.Pages.Shared;
using CustomerPortal.Services;
using CustomerPortal.Services.SecureMessages;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages;

/// <summary>
/// Opened from the notice e-mail, signed in with a one-off code, adding replies into the same
/// dialogue
/// </summary>
[AllowAnonymous, EnableRateLimiting("auth")]
public class BerichtModel(
    OneOffAccess oneOff, IDataProtectionProvider protection, SecureMessageService messages,
    PortalLinks links, TimeProvider clock, IStringLocalizer<SharedResource> L)
    : SecureThreadPageModel(messages, links, L)
{
    /// <summary>The token arrives in the path</summary>
    [FromRoute] public string Token { get; set; } = "";

    /// <summary>No coded session with this link, so the step where the code goes goes first</summary>
    public bool NeedsCode { get; private set; }

    /// <summary>The link does not lead anywhere, so the page says so instead of reading</summary>
    public bool Gone { get; private set; }

    /// <summary>Whether a text can go, so the page offers it</summary>
    public bool SmsAvailable { get; private set; }

    /// <summary>The number a text goes to, shown back masked</summary>
    public string? MaskedMobile { get; private set; }

    /// <summary>Whether a code is already out, so the page says it is already there</summary>
    public bool CodeSent { get; private set; }

    protected override SecureAuthor Author => new(SecureAuthorKind.External, null,
        Recipient.Organisation is null ? Recipient.Name : $"{Recipient.Name} ({Recipient.Organisation})",
        Recipient.Id);

    public override void OnPageHandlerExecuting(PageHandlerExecutingContext context)
    {
        // The page carries the link and the session, so neither may leave the browser in a referrer
        Response.Headers["Referrer-Policy"] = "no-referrer";
        Response.Headers.CacheControl = "no-store";
    }

    /// <summary>The finding, once; every handler and step asks</summary>
    private (SecureMessage Message, SecureMessageRecipient Recipient)? _found;

    private async Task<(SecureMessage Message, SecureMessageRecipient Recipient)?> LinkAsync(
        CancellationToken ct)
    {
        // Only a successful lookup is remembered, so a missing link is looked up again on each
        // call.
        if (_found is null && await oneOff.FindAsync(Token, ct) is var (recipient, message))
            _found = (message, recipient);
        return _found;
    }

    private bool HasSession(SecureMessageRecipient recipient) =>
        OneOffAccess.ReadCookie(protection, Request.Cookies["portal-message"]) is var (id, code)
        && id == recipient.Id && oneOff.HasSession(recipient, code);

    /// <summary>
    /// The thread counts as found only with both a valid link and a cookie session for that same
    /// recipient.
    /// </summary>
    protected override async Task<(SecureMessage Message, SecureMessageRecipient Recipient)?> FindAsync(
        CancellationToken ct) =>
        await LinkAsync(ct) is var (message, recipient) && HasSession(recipient)
            ? (message, recipient) : null;

    /// <summary>
    /// An unknown or dead link answers 404 and shows the gone notice, not the code step.
    /// </summary>
    public override async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        if (await LinkAsync(ct) is not var (message, recipient))
        {
            Gone = true;
            Response.StatusCode = StatusCodes.Status404NotFound;
            return Page();
        }
        // With a valid session the thread is shown; otherwise the page stops at the code step.
        if (await LoadAsync(ct))
            return await ShowAsync(ct);

        await CodeStepAsync(recipient, ct);
        return Page();
    }

    /// <summary>Whether offering a code by text is worth it, and where it goes</summary>
    private async Task CodeStepAsync(SecureMessageRecipient recipient, CancellationToken ct)
    {
        NeedsCode = true;
        SmsAvailable = recipient.Mobile != null && await oneOff.SmsAvailableAsync(ct);
        MaskedMobile = PhoneNumbers.Masked(recipient.Mobile);
        // A code counts as out only while its hash is stored and it has not yet expired.
        CodeSent = recipient.CodeHash != null && recipient.CodeExpiresAt > clock.GetUtcNow();
    }

    /// <summary>Sends a code by text and says whether it got out</summary>
    public async Task<IActionResult> OnPostSendCodeAsync(CancellationToken ct)
    {
        if (await LinkAsync(ct) is not var (message, recipient))
            return RedirectToPage();
        // Redirecting after the post means a reload does not send a second text.
        var error = await oneOff.SendSmsAsync(recipient, message.CustomerId, ct);
        if (error is null)
            Notice = Text["The code has been sent to {0}. It is valid for 10 minutes.",
                PhoneNumbers.Masked(recipient.Mobile)];
        else Error = error;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCodeAsync(string code, CancellationToken ct)
    {
        if (await LinkAsync(ct) is not var (message, recipient))
            return RedirectToPage();
        var (result, sessionCode) = await oneOff.VerifyAsync(recipient, message.CustomerId, code, ct);
        switch (result)
        {
            case CodeCheck.Accepted:
                // The cookie is limited to this page's path, sent over HTTPS only, kept out of
                // script and cross-site requests, and lasts as long as the one-off session.
                Response.Cookies.Append("portal-message",
                    OneOffAccess.CookieValue(protection, recipient.Id, sessionCode!),
                    new CookieOptions
                    {
                        Path = "/Bericht",
                        HttpOnly = true,
                        Secure = true,
                        SameSite = SameSiteMode.Strict,
                        IsEssential = true,
                        MaxAge = OneOffAccess.SessionLifetime
                    });
                break;
            case CodeCheck.Wrong:
                Error = Text["This code is not right. Check it and try again."];
                break;
            case CodeCheck.TooManyAttempts:
                Error = Text["Too many wrong codes. Ask for a new code."];
                break;
            // Any other result is treated as an expired or already used code.
            default:
                Error = Text["This code has expired or was already used. Ask for a new code."];
                break;
        }
        return RedirectToPage();
    }

    /// <summary>
    /// A reply goes through only with a valid session; without one the page just reloads.
    /// </summary>
    public override async Task<IActionResult> OnPostReplyAsync(string? text,
        List<Microsoft.AspNetCore.Http.IFormFile>? files, CancellationToken ct) =>
        await FindAsync(ct) is null ? RedirectToPage() : await base.OnPostReplyAsync(text, files, ct);
}
