/*
 * Runs identity verification in two calls: BeginAsync returns a challenge, and CompleteAsync takes
 * that challenge back together with the callback state and either a code or an error.
 */
namespace CustomerPortal.Services.Wwft;

public interface IIdentityVerificationProvider
{
    string Name { get; }
    bool Simulated { get; }

    Task<IdentityChallenge> BeginAsync(WwftSettings settings, string callbackUrl, CancellationToken ct);

    Task<VerifiedIdentity> CompleteAsync(WwftSettings settings, string callbackUrl,
        IdentityChallenge kept, string state, string? code, string? error, CancellationToken ct);
}
