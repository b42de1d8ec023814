using CustomerPortal.Services;
using CustomerPortal.Services.Signing;
using CustomerPortal.Pages.Shared;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Portal.Signing;

/// <summary>
/// Sign a document as the customer's contact, at the link the signing mail gives
/// (/Portal/Signing/Sign/{id}). The page itself is shared with staff signing — see
/// <see cref="SignDocumentPageModel"/>.
/// </summary>
public class SignModel(SigningService signing, CurrentCustomer current, IStringLocalizer<SharedResource> L)
    : SignDocumentPageModel(signing, current, L)
{
    public override bool IsStaffPage => false;

    public override string ListPage => "/Portal/Index";
}
