using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace CustomerPortal.Services.Wwft;

/// <summary>A provider that checks nothing, so the whole path can be exercised without a contract: the test page sends
/// back what it was told to say, and the data passed on is that.</summary>
public class SimulatedIdentityProvider : IIdentityVerificationProvider
{
    /// <summary>
    /// Held rather than a protector, so the purpose string is applied at each use and never shared
    /// with another purpose.
    /// </summary>
    private readonly IDataProtectionProvider dataProtection;

    public SimulatedIdentityProvider(IDataProtectionProvider protection) => dataProtection = protection;

    public string Name => "Simulated (test only)";
    public bool Simulated => true;

    /// <summary>
    /// Codes protected under this purpose only unprotect under the same string; changing it makes
    /// every code already issued fail as "no result".
    /// </summary>
    private IDataProtector Protector => dataProtection.CreateProtector("CustomerPortal.WwftSimulated.v1");

    public Task<IdentityChallenge> BeginAsync(WwftSettings settings, string callbackUrl, CancellationToken ct)
    {
        // The state goes into the test page address and into the kept challenge, and CompleteAsync
        // compares the two before reading the code.
        var state = OidcIdentityProvider.Random(32);
        return Task.FromResult(new IdentityChallenge("/Portal/Wwft/Simulate?state=" + Uri.EscapeDataString(state),
            state, OidcIdentityProvider.Random(48), ""));
    }

    /// <param name="address">The made-up address the provider "found", or none.</param>
    public string Code(string name, DateOnly? dateOfBirth, string? address = null) =>
        Protector.Protect(JsonSerializer.Serialize(new SimulatedCode(name, dateOfBirth, OidcIdentityProvider.Random(9),
            OidcIdentityProvider.CleanAddress(address))));

    /// <summary>
    /// The state is checked first, so a code arriving with a foreign or missing state is refused
    /// before it is decrypted.
    /// </summary>
    public Task<VerifiedIdentity> CompleteAsync(WwftSettings settings, string callbackUrl, IdentityChallenge kept,
        string? state, string? code, string? error, CancellationToken ct)
    {
        OidcIdentityProvider.CheckState(kept, state);
        try
        {
            // A missing code becomes an empty string, which fails to unprotect and ends up as the
            // same customer message as a tampered one.
            var simulated = JsonSerializer.Deserialize<SimulatedCode>(Protector.Unprotect(code ?? ""))!;
            // The random Id makes each issued code yield its own identifier, even for the same
            // name and birth date.
            return Task.FromResult(new VerifiedIdentity(simulated.Name, simulated.DateOfBirth, "SIM-" + simulated.Id, Name, true,
                simulated.Address));
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        { throw new IdentityVerificationException("The provider sent no result."); }
    }

    /// <summary>The made-up answer. Protected so it cannot be read or forged from the code in the query string.</summary>
    private record SimulatedCode(string Name, DateOnly? DateOfBirth, string Id, string? Address = null);
}
