/*
 * Base for Razor pages that show one secure message conversation, accepting request bodies up to
 * 52 MiB (52 × 1024 × 1024 bytes). A derived page supplies FindAsync and Author. Every handler
 * first calls LoadAsync, which fills Message, Recipient, Subject and ClosedText for the current
 * request. From there, a GET marks the message seen and lists its posts, a reply posts and
 * redirects back with a TempData notice or error, and the file and image handlers stream content
 * marked no-store.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.SecureMessages;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Shared;

/// <summary>
/// Behaviour shared by the pages that show the conversation of a secure message.
/// </summary>
[RequestFormLimits(MultipartBodyLengthLimit = 52L * 1024 * 1024),
 RequestSizeLimit(52L * 1024 * 1024)]
public abstract class SecureThreadPageModel : PageModel
{
    private readonly SecureMessageService messages;
    private readonly PortalLinks links;
    private readonly IStringLocalizer<SharedResource> L;

    protected SecureThreadPageModel(
        SecureMessageService messages, PortalLinks links, IStringLocalizer<SharedResource> L)
    {
        this.messages = messages;
        this.links = links;
        this.L = L;
        // Starts empty so Subject has a value before LoadAsync sets it.
        Subject = "";
    }

    protected SecureMessageService Messages
    { get => messages; }
    protected IStringLocalizer<SharedResource> Text
    { get => L; }

    /// <summary>
    /// Message and Recipient stay null until LoadAsync succeeds, so the handlers dereference them
    /// with ! only after that call returns true.
    /// </summary>
    public SecureMessage? Message { get; private set; }
    public SecureMessageRecipient? Recipient { get; private set; }
    public string Subject { get; private set; }
    public string? ClosedText { get; private set; }
    public List<PostView> Posts { get; private set; } = [];

    /// <summary>
    /// TempData keeps Notice and Error across the redirect that follows a reply or a failed
    /// download, so the next GET can show them.
    /// </summary>
    [TempData] public string? Notice { get; set; }
    [TempData] public string? Error { get; set; }

    /// <summary>
    /// The name recorded as having seen the message. By default the recipient's own.
    /// </summary>
    protected virtual string ActorName
    { get => Recipient!.Name; }

    /// <summary>Look the message up by however this page identifies it. Null if there is nothing to show.</summary>
    protected abstract Task<(SecureMessage Message, SecureMessageRecipient Recipient)?> FindAsync(CancellationToken ct);
    /// <summary>
    /// The identity passed to ReplyAsync as the writer of a reply.
    /// </summary>
    protected abstract SecureAuthor Author { get; }

    protected async Task<bool> LoadAsync(CancellationToken ct)
    {
        // A null result from FindAsync fails the pattern, so the caller answers NotFound.
        if (await FindAsync(ct) is not (var message, var recipient)) return false;

        Message = message;
        Recipient = recipient;
        ClosedText = messages.ClosedText(Message);
        // A closed message gets a generic localized title instead of its real subject.
        Subject = ClosedText is not null ? L["Secure message"] : messages.Subject(Message);
        return true;
    }

    /// <summary>Open the conversation: mark it seen, and load what was said so far.</summary>
    protected async Task<IActionResult> ShowAsync(CancellationToken ct)
    {
        // For a closed message nothing is marked seen and Posts stays empty, so only ClosedText is
        // shown.
        if (ClosedText is null)
        {
            await messages.MarkSeenAsync(Message!, Recipient!, ActorName, ct);
            Posts = await messages.PostsAsync(Message!.Id, ct);
        }
        return Page();
    }

    public virtual async Task<IActionResult> OnGetAsync(CancellationToken ct)
        => await LoadAsync(ct) ? await ShowAsync(ct) : NotFound();

    public virtual async Task<IActionResult> OnPostReplyAsync(string? text,
        List<IFormFile>? files, CancellationToken ct)
    {
        // Page model state is not kept between requests, so the message is looked up again before
        // replying.
        if (!await LoadAsync(ct)) return NotFound();
        var error = await messages.ReplyAsync(
            Message!.Id, Author, text, files ?? [], links.Build(Request), ct);
        if (error is null) Notice = L["Your reply has been sent securely."];
        else Error = error;
        // Redirecting back means a browser refresh repeats the GET, not the reply.
        return RedirectToPage();
    }

    /// <summary>Download an attachment of the message.</summary>
    public virtual async Task<IActionResult> OnGetFileAsync(Guid fileId, CancellationToken ct)
    {
        if (!await LoadAsync(ct)) return NotFound();
        // An unavailable attachment gives an error notice and a redirect, not a 404.
        if (await messages.AttachmentForAsync(Message!, Recipient!, fileId, ct)
            is not (var content, var contentType, var fileName))
        {
            Error = L["The file could not be fetched. Try again later."];
            return RedirectToPage();
        }
        Response.Headers.CacheControl = "no-store";
        return File(content, contentType, fileName);
    }

    /// <summary>
    /// A picture shown as a preview inside the message body.
    /// </summary>
    public virtual async Task<IActionResult> OnGetImageAsync(Guid fileId, CancellationToken ct)
    {
        // An unknown message and an unknown image both give 404.
        if (!await LoadAsync(ct) ||
            await messages.ImageOfAsync(Message!, fileId, ct) is not { } image)
            return NotFound();
        Response.Headers.CacheControl = "no-store";
        // With no file name, the image is served inline rather than as a download.
        return File(image.Content, image.ContentType);
    }
}
