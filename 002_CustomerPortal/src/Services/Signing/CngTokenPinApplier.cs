using System;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace CustomerPortal.Services.Signing;

/// <summary>
/// Gives a CNG token key its PIN. The "SmartCardPin" key property gives the key the PIN the portal holds,
/// so nobody is prompted at every signing.
/// </summary>
public sealed class CngTokenPinApplier : ITokenPinApplier
{
    public const string PinProperty = "SmartCardPin";

    /// <summary>
    /// Returns the key to sign with: the same CNG object with its PIN set, or a newly opened
    /// CryptoAPI key.
    /// </summary>
    public AsymmetricAlgorithm Apply(AsymmetricAlgorithm privateKey, string pin)
    {
        if (!OperatingSystem.IsWindows()) throw new SealingUnavailableException(
            "A token PIN can only be used when the portal runs on Windows.");

        switch (privateKey)
        {
            case RSACng rsa:
                SetPin(rsa.Key, pin);
                return rsa;

            case ECDsaCng ecdsa:
                SetPin(ecdsa.Key, pin);
                return ecdsa;

            // A CryptoAPI key is given its PIN by opening its container again with the PIN as its key password.
            case RSACryptoServiceProvider csp:
                return Reopen(csp, pin);

            default: throw new SealingUnavailableException(
                "The token's key can not be given a PIN by the portal. Ask the token supplier for its CNG (KSP) middleware.");
        }
    }

    [SupportedOSPlatform("windows")]
    private static void SetPin(CngKey key, string pin)
    {
        // The property takes the PIN as UTF-16 with a terminating null character; for "1234" that
        // is ten bytes.
        var pinBytes = Encoding.Unicode.GetBytes(pin + "\0");
        // The byte copy is wiped even when SetProperty throws, so the PIN does not linger in it.
        try { key.SetProperty(new CngProperty(PinProperty, pinBytes, CngPropertyOptions.None)); }
        finally { CryptographicOperations.ZeroMemory(pinBytes); }
    }

    [SupportedOSPlatform("windows")]
    private static RSACryptoServiceProvider Reopen(RSACryptoServiceProvider csp, string pin)
    {
        // Keeps the key in its container, so releasing this object does not delete the token's
        // key.
        csp.PersistKeyInCsp = true;
        var container = csp.CspKeyContainerInfo;
        var password = new SecureString();
        foreach (var c in pin) password.AppendChar(c);
        password.MakeReadOnly();

        // UseExistingKey makes opening fail rather than create a new key; the machine store flag
        // follows where the original container lives.
        var reopened = new RSACryptoServiceProvider(new CspParameters(
            container.ProviderType, container.ProviderName, container.KeyContainerName)
        {
            KeyNumber = (int)container.KeyNumber,
            KeyPassword = password,
            Flags = CspProviderFlags.UseExistingKey | (container.MachineKeyStore ? CspProviderFlags.UseMachineKeyStore : 0),
        });
        // Keeps the container when the reopened key is released.
        reopened.PersistKeyInCsp = true;
        return reopened;
    }
}
