namespace CustomerPortal.Services.Kvk.Dataservice;

public enum KvkCertificateKind
{
    /// <summary>
    /// Root is the default value.
    /// </summary>
    Root,
    Intermediate,
    /// <summary>Made for identifying this server. None of the kinds above are.</summary>
    Server,
}
