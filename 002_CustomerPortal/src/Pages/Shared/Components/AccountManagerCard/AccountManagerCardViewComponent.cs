using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;

namespace CustomerPortal.Pages.Shared.Components.AccountManagerCard;

/// <summary>Portal's own-account card: the signed-in customer's account manager, whose e-mail is told about every upload they make.</summary>
public class AccountManagerCardViewComponent : ViewComponent
{
    // Bounded so a stalled profile lookup cannot hang the page; on this timeout the card is shown without the phone number.
    private static readonly TimeSpan ProfileTimeout = TimeSpan.FromSeconds(3);
    private readonly CurrentCustomer current;
    private readonly MicrosoftSettingsStore settingsStore;
    private readonly ProfilePhotos photos;

    public AccountManagerCardViewComponent(CurrentCustomer current, MicrosoftSettingsStore settingsStore, ProfilePhotos photos)
    {
        this.current = current;
        this.settingsStore = settingsStore;
        this.photos = photos;
    }

    public async Task<IViewComponentResult> InvokeAsync()
    {
        Customer? customer = await this.current.GetAsync(this.HttpContext.RequestAborted);
        // A missing customer is treated the same as one with no account manager.
        AccountManager? manager = customer?.AccountManager;
        if (manager is null)
        {
            return this.Content(""); // no account manager configured: render nothing
        }

        // Without a complete Microsoft connection no photo URL is given, so the card falls back to the initials avatar.
        bool connected = (await this.settingsStore.GetAsync(this.HttpContext.RequestAborted)).IsComplete;
        string? businessPhone = null;
        // Skipped when not connected or when the manager has no e-mail; the phone then stays null
        // and the view leaves out the phone link.
        if (connected && !string.IsNullOrWhiteSpace(manager.Email))
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(this.HttpContext.RequestAborted);
            timeout.CancelAfter(ProfileTimeout);
            try
            {
                // Only the timeout is swallowed here. If the request itself was aborted, the
                // filter lets the cancellation propagate, and other lookup failures are not
                // caught.
                businessPhone = (await this.photos.GetProfileAsync(manager.Email, timeout.Token)).BusinessPhone;
            }
            catch (OperationCanceledException) when (!this.HttpContext.RequestAborted.IsCancellationRequested)
            {
                // Profile timeout: show the card without the phone rather than stalling the page.
            }
        }

        var avatar = new Avatar(manager.DisplayName, connected ? "/portal/account-manager/photo" : null, true);
        return this.View(new CardModel(manager.DisplayName, manager.Email, businessPhone, avatar));
    }

    /// <summary>
    /// Phone may be null or empty. The view's tel link keeps only digits and '+' from it.
    /// </summary>
    public record CardModel(string Name, string Email, string? Phone, Avatar Avatar);
}
