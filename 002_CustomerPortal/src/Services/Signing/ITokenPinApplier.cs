using System.Security.Cryptography;

namespace CustomerPortal.Services.Signing;

/// <summary>
/// Applies the PIN to a private key obtained through the Windows certificate store.
/// </summary>
public interface ITokenPinApplier
{
    /// <summary>
    /// Returns the key to use from then on, which may be another instance than the one passed in.
    /// </summary>
    AsymmetricAlgorithm Apply(AsymmetricAlgorithm privateKey, string pin);
}
