using CustomerPortal.Services;
using CustomerPortal.Services.Signing;
using CustomerPortal.Pages.Shared;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Signing;

/// <summary>
/// Sign a case file as staff. The page itself is shared
/// with the customer's own signing — see <see cref="SignDocumentPageModel"/>.
/// </summary>
public class SignModel : SignDocumentPageModel
{
    /// <summary>
    /// Nothing of its own to set up; the shared base takes every service.
    /// </summary>
    public SignModel(SigningService signing, CurrentCustomer current, IStringLocalizer<SharedResource> L)
        : base(signing, current, L)
    {
    }

    /// <summary>
    /// Switches the shared signing page into its staff mode.
    /// </summary>
    public override bool IsStaffPage => true;

    /// <summary>
    /// Where the shared page sends staff back to after signing.
    /// </summary>
    public override string ListPage => "/Admin/Signing/Index";
}
