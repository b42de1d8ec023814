namespace CustomerPortal.Services.Signing;

/// <summary>
/// Which RFC 3161 timestamp server a seal asks. The owner sets it under Settings > Signing
/// (<see cref="SigningCertificateStore.TimestampUrlKey"/>); where nothing is set there, the server in the
/// <c>Signing:TimestampUrl</c> setting of the portal is used. The store hands the server on with the
/// certificate it loads for sealing; none means the seal is made without a timestamp.
/// </summary>
public static class TimestampAuthority
{
    /// <summary>The server used while the owner has set none.</summary>
    public static string DefaultUrl { get; private set; } = SigningCertificateStore.DefaultTimestampUrl;

    /// <summary>Called once at the start with the <c>Signing:TimestampUrl</c> setting; empty keeps the default.</summary>
    public static void Configure(string? url)
    {
        if (!string.IsNullOrWhiteSpace(url))
            DefaultUrl = url.Trim();
    }

    public static Uri? Of(SealingCertificate certificate) => certificate.TimestampUrl;
}
