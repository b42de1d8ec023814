namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Where the customer is sent for an identity check, and what is kept for the return: the state that must come
/// back, a nonce (or, for CM.com, the transaction row) and the PKCE code verifier where the provider uses one.
/// </summary>
public sealed record IdentityChallenge(string RedirectUrl, string State, string Nonce, string CodeVerifier);
