using System;
using System.Security.Cryptography;

namespace CustomerPortal.Services.Signing;

/// <summary>
/// What a card or token answers with, turned into one place's words. The error codes are Windows's
/// (NTE_*, SCARD_*), not a .NET API; the portal's own policy is that a token is used or the document is not sealed,
/// never another way.
/// </summary>
public static class TokenErrors
{
    /// <summary>
    /// The code is compared as unsigned so the hexadecimal cases match negative HRESULTs; anything
    /// unlisted is Other.
    /// </summary>
    public static TokenFailure Classify(int hresult) => (uint)hresult switch
    {
        // Wrong password, or the card refusing the PIN.
        0x80070056 or 0x8010006B => TokenFailure.WrongPin,
        // Cancelled or silent: the PIN would have to be asked for.
        0x800704C7 or 0x80090022 or 0x80100002 or 0x8010006E
                                 => TokenFailure.PinNeeded,
        // No key or key set, no reader or card, card reset or removed.
        0x8009000D or 0x80090016 or 0x80090019 or 0x80100009 or 0x8010000C or 0x80100017
            or 0x8010001D or 0x8010002E or 0x80100068 or 0x80100069
                                 => TokenFailure.NotFound,
        // The card is blocked after too many wrong PINs.
        0x8010006C               => TokenFailure.PinBlocked,
        _                        => TokenFailure.Other,
    };

    /// <summary>
    /// The token's refusal inside whatever wrapped it. Its HRESULT is what identifies it, not its text.
    /// </summary>
    public static CryptographicException? Find(Exception? ex)
    {
        // Walks inner exceptions outward-in and stops at the first CryptographicException, so the
        // outermost one wins when several are nested.
        while (ex is not null)
        {
            if (ex is CryptographicException cryptographic) return cryptographic;
            ex = ex.InnerException;
        }
        return null;
    }

    /// <summary>
    /// Each message says what staff can do about it; every failure ends in an error, never a seal
    /// with another certificate.
    /// </summary>
    public static SealingUnavailableException ToStaffError(TokenFailure failure) => failure switch
    {
        TokenFailure.NotFound => new SealingUnavailableException(
            "The USB token was not found. Check that the token is plugged into the portal's PC and that the token software is installed, then try again. The portal does not seal with another certificate."),
        TokenFailure.WrongPin => new SealingUnavailableException(
            "The USB token refused the PIN. An owner must enter the correct PIN under Settings > Signing. The saved PIN is no longer used, so the token does not get locked."),
        TokenFailure.PinBlocked => new SealingUnavailableException(
            "The USB token is locked after too many wrong PINs. Unlock it with the PUK in the token software, then enter the PIN again under Settings > Signing."),
        TokenFailure.PinNeeded => new SealingUnavailableException(
            "The USB token asks for its PIN, which the portal can not show as a Windows service. An owner must enter the PIN under Settings > Signing."),
        _ => new SealingUnavailableException(
            "The USB token could not seal the document. Check the token and its software, then try again. The portal does not seal with another certificate."),
    };
}
