namespace CustomerPortal.Services.Mailings;

/// <summary>
/// Why a translation attempt can't proceed — said to the person who will act on it: the
/// key is missing, refused, or out; asking in two places at once; or the service itself.
/// </summary>
public enum DeepLProblem
{
    /// <summary>
    /// None is the default, so an unset problem means the translation can go ahead.
    /// </summary>
    None,
    /// <summary>No key is set.</summary>
    NoKey,
    /// <summary>The key is set but refused — a <c>:fx</c> key on the live service fails this way.</summary>
    BadKey,
    /// <summary>The month's text has been used up; more characters are the only thing that helps.</summary>
    QuotaUsed,
    /// <summary>Another translation or a test is already running for this mailing.</summary>
    TooMany,
    /// <summary>DeepL didn't answer — worth one more go, but not indefinitely.</summary>
    Failed,
}
