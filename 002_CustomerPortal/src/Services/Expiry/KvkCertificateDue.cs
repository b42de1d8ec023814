using CustomerPortal.Services.Kvk.Dataservice;

namespace CustomerPortal.Services.Expiry;

/// A certificate used with the KVK data service that has lapsed or is about to, for one
/// environment.
public sealed record KvkCertificateDue(KvkDataserviceEnvironment Environment, bool IsKvks, string Name, string Thumbprint, DateTimeOffset NotAfter)
{
    /// `ok`, `warning` or `danger`; urgent and expired certificates are both `danger`.
    public static string Level(DateTimeOffset notAfter, DateTimeOffset now)
        => ExpiryRule.Level(notAfter, now) switch
        {
            ExpiryLevel.Ok => "ok",
            ExpiryLevel.Warning => "warning",
            _ => "danger",
        };

    public string LevelAt(DateTimeOffset now) => Level(NotAfter, now);

    /// <summary>
    /// Matches ExpiryRule, where the end moment already counts as expired.
    /// </summary>
    public bool Expired(DateTimeOffset now) => NotAfter <= now;

    public int DaysLeft(DateTimeOffset now) => ExpiryRule.DaysLeft(NotAfter, now);

    /// Whose certificate this is, KVK's or the portal's own, and for which environment.
    public string Slot => (IsKvks ? "Kvk" : "Own") + ":" + (Environment == KvkDataserviceEnvironment.Production ? "Production" : "Test");
}
