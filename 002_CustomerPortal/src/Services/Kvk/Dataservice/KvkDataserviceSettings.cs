namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>What is stored for the Dataservice module: the target environment, the price per
/// request, whether a connection for the package was requested, and the certificates.</summary>
public sealed class KvkDataserviceSettings
{
    /// <summary>Which exchange is used, and which certificate with it.</summary>
    public KvkDataserviceEnvironment Environment { get; set; } = KvkDataserviceEnvironment.Test;

    /// <summary>The price per request.</summary>
    public decimal PricePerRequest { get; set; } = 2.95m;

    /// <summary>Whether a connection for the Dataservice package was requested.</summary>
    public bool PackageRequested { get; set; }

    /// <summary>Whether the public key of the TEST certificate was sent to the KvK.</summary>
    public bool TestKeySent { get; set; }

    /// <summary>Whether the public key of the PRODUCTION certificate was sent to the KvK.</summary>
    public bool ProductionKeySent { get; set; }

    /// <summary>The most recent check of the test certificate.</summary>
    public DateTimeOffset? TestCheckedAt { get; set; }

    /// <summary>The most recent check of the production certificate.</summary>
    public DateTimeOffset? ProductionCheckedAt { get; set; }

    /// <summary>The certificate of the test exchange.</summary>
    public KvkCertificateSlot Test { get; set; } = new();

    /// <summary>The certificate of the production exchange.</summary>
    public KvkCertificateSlot Production { get; set; } = new();

    /// <summary>The certificate of a specific exchange.</summary>
    /// <param name="environment">The exchange, explicitly, so that the test certificate can be
    /// configured while production is in use.</param>
    public KvkCertificateSlot Slot(KvkDataserviceEnvironment environment) =>
        environment == KvkDataserviceEnvironment.Production ? Production : Test;

    /// <summary>Whether the certificate of the exchange in use is in place.</summary>
    public bool IsConfigured => Slot(Environment).IsSet;

    /// <summary>The exchange as a separately storable name (<c>"test"</c> / <c>"production"</c>).</summary>
    public string EnvironmentKey => Environment == KvkDataserviceEnvironment.Production ? "production" : "test";
}
