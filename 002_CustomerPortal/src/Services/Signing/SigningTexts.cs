/*
 * Turns signing-request and signer statuses into fixed English labels and a Bootstrap badge class
 * for display, and holds the two legal reference links as constants.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.Signing;

/// <summary>
/// Fixed English texts for the signing / origin certificate.
/// </summary>
public static class SigningTexts
{
    /// <summary>eIDAS, regulation (EU) no 910/2014 on electronic identification and trust services. https://eur-lex.europa.eu/eli/reg/2014/910/oj</summary>
    public const string EidasUrl = "https://eur-lex.europa.eu/eli/reg/2014/910/oj";

    /// <summary>Civil Code on contract. https://wetten.overheid.nl/BWBR0005291/</summary>
    public const string CivilCodeUrl = "https://wetten.overheid.nl/BWBR0005291/";

    /// <summary>
    /// Any request status not listed here, including SealFailed, falls to the default label
    /// "Signed, finishing failed".
    /// </summary>
    public static string Status(SigningRequestStatus status) => status switch
    {
        SigningRequestStatus.Open      => "Waiting for signatures",
        SigningRequestStatus.Completed => "Signed",
        SigningRequestStatus.Declined  => "Declined",
        SigningRequestStatus.Withdrawn => "Withdrawn",
        _ => "Signed, finishing failed",
    };

    /// <summary>
    /// Only Signed and Declined get their own label; every other signer status reads "Not signed
    /// yet".
    /// </summary>
    public static string Status(SignerStatus status) => status switch
    {
        SignerStatus.Signed   => "Signed",
        SignerStatus.Declined => "Declined",
        _ => "Not signed yet",
    };

    /// <summary>
    /// Declined, Withdrawn and any unlisted status share the secondary badge through the default
    /// arm.
    /// </summary>
    public static string Badge(SigningRequestStatus status) => status switch
    {
        SigningRequestStatus.Completed => "text-bg-success",
        SigningRequestStatus.Open      => "text-bg-primary",
        SigningRequestStatus.SealFailed => "text-bg-warning",
        _ => "text-bg-secondary",
    };
}
