using System.Security.Claims;

namespace CustomerPortal.Services.Wwft;

/// <summary>An identity provider the brokerage talks to directly. One verification is one pass through the provider:
/// send the customer there, have them sign in and share the data, they come back, and that is everything we were allowed
/// to ask (under the old AVG that is the only way to read a passport, and "freely given" rules out calling the RDW once
/// someone says no).</summary>
public interface IIdentityVerificationProvider
{
    /// <summary>
    /// Shown to the customer and stored as the Provider of every VerifiedIdentity this provider
    /// returns.
    /// </summary>
    string Name { get; }
    /// <summary>True for the made-up one: no sign-in, no survey, for testing only.</summary>
    bool Simulated { get; }
    /// <summary>Where the customer is sent and what we keep for the return. The return address is not here because the
    /// provider register has to allow it first.</summary>
    Task<IdentityChallenge> BeginAsync(WwftSettings settings, string callbackUrl, CancellationToken ct);
    /// <summary>Given the verification method the customer picked and the data he has on hand, the name of a provider
    /// that can handle it, or null to let the portal offer them all. Only the provider knows its own offer.</summary>
    string? ChooseProvider(string method, string? dateOfBirth, bool hasDocument) => null;
    /// <summary>Reads the answer. On a miss it throws with the reason written for the customer.</summary>
    Task<VerifiedIdentity> CompleteAsync(WwftSettings settings, string callbackUrl, IdentityChallenge kept,
        string? state, string? code, string? error, CancellationToken ct);
}

/// <summary>What came back was a real person the provider identified.</summary>
public record VerifiedIdentity(string Name, DateOnly? DateOfBirth, string? Identifier, string Provider, bool AidAndIdentity,
    string? Address = null);

/// <summary>The customer sent it back. Throws IdentityVerificationException instead.</summary>
public record IdentityResult(bool Verified, string? Name = null, string? Identifier = null);
