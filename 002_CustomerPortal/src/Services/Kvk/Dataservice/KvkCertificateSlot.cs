namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>The certificate chosen for one environment, as far as it is known.</summary>
public sealed class KvkCertificateSlot
{
    /// <summary>
    /// The default enum value means "no source chosen", and IsSet treats it that way.
    /// </summary>
    public KvkCertificateSource Source { get; set; }

    public string? Thumbprint { get; set; }

    public string? Subject { get; set; }

    public DateTimeOffset? NotAfter { get; set; }

    /// <summary>
    /// Zero when not known; IsSet does not depend on it.
    /// </summary>
    public int KeySize { get; set; }

    /// <summary>A source is chosen and a thumbprint is known.</summary>
    public bool IsSet => Source != default && !string.IsNullOrEmpty(Thumbprint);
}
