using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Pages.Portal;

/// <summary>
/// The logged-in customer's own profile photo: show it, replace it, remove it.
///
/// It only ever changes the photo of the Person the logged-in account points at. Nothing is passed in
/// from the form to say whose photo it is: the id always comes from their own account.
/// </summary>
[RequestSizeLimit(MaxRequestBytes)]
// The photo is uploaded as multipart/form-data. Both the request and the form reader are held to the
// same limit, so an upload cannot grow past it.
[RequestFormLimits(MultipartBodyLengthLimit = MaxRequestBytes)]
public class ProfileModel(
    AppDbContext db, PersonPhotos photos, IStringLocalizer<SharedResource> L, ILogger<ProfileModel> log) : PageModel
{
    /// <summary>How big one request may be, so the form cannot grow without bound.</summary>
    public const int MaxRequestBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Set by LoadAsync before any handler uses it; a handler only reaches it when LoadAsync
    /// returned true.
    /// </summary>
    public AppUser Account { get; private set; } = null!;

    /// <summary>
    /// Null when the account points at no Person; the page then has no photo version to show.
    /// </summary>
    public Person? Person { get; private set; }

    /// The photo version for the page: when it changes, the browser fetches the picture again.
    public string? PhotoVersion { get; private set; }

    /// <summary>How big an upload may be, in megabytes, for the line under the button.</summary>
    public int UploadLimitMb => photos.UploadLimitBytes / (1024 * 1024);

    /// <summary>Whether the server shrinks a photo before keeping it.</summary>
    public bool ResizesPhotos => photos.ResizesPhotos;

    /// <summary>
    /// An unreadable user id, or an account that is inactive or not a customer, gets Forbid rather
    /// than an empty page.
    /// </summary>
    public async Task<IActionResult> OnGetAsync()
        => await LoadAsync() ? Page() : Forbid();

    public async Task<IActionResult> OnPostPhotoAsync(IFormFile? photo)
    {
        if (!await LoadAsync()) return Forbid();

        // A null from SetOwnAsync means the save went through with nothing more to say, so the
        // plain saved message is shown.
        string shown;
        try
        {
            // The Person is the one this account points at. Nothing in the form names a Person, so a
            // member cannot put a photo on someone else's record.
            shown = await photos.SetOwnAsync(Account.Id, photo, HttpContext.RequestAborted)
                    ?? L["Your photo is saved."].Value;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Anything but a cancelled request is caught here so the member sees a message instead
            // of an error page; the cause goes only to the log.
            log.LogError(ex, "Saving the profile photo of account {UserId} failed", Account.Id);
            shown = L["Your photo could not be saved. Try again, or use a different image."].Value;
        }

        // The message survives the redirect through TempData, so a refresh of the page does not
        // post the photo again.
        TempData["Message"] = shown;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRemovePhotoAsync()
    {
        if (!await LoadAsync()) return Forbid();

        await photos.RemoveOwnAsync(Account.Id, HttpContext.RequestAborted);
        TempData["Message"] = L["Your photo is removed."].Value;
        return RedirectToPage();
    }

    private async Task<bool> LoadAsync()
    {
        // The id is taken from the NameIdentifier claim only; a missing or non-Guid value ends in
        // false.
        if (!Guid.TryParse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier),
                out var userId))
        {
            return false;
        }

        // Read without tracking: the page only displays the account and never saves it through
        // this context.
        var account = await db.Users.AsNoTracking()
            .Include(u => u.Person)
            .Include(u => u.Customer)
            .SingleOrDefaultAsync(u => u.Id == userId && u.IsActive
                && u.UserType == UserType.Customer);
        if (account is null) return false;

        Account = account;
        Person = account.Person;
        // VersionsAsync takes a list of ids; a Person with no entry yields null, so the picture
        // address carries no version.
        PhotoVersion = Person is null
            ? null
            : (await photos.VersionsAsync([Person.Id]))
                .GetValueOrDefault(Person.Id);
        return true;
    }
}
