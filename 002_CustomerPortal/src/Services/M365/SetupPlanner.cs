namespace CustomerPortal.Services.M365;

// one application registration as Entra sees it
public sealed record FoundApp(
    string ObjectId,
    string AppId,
    string? DisplayName,
    DateTimeOffset? CreatedAt,
    int Certificates);

// one credential already attached to the app
public sealed record AppCertificate(
    string Thumbprint,
    string? DisplayName,
    DateTimeOffset? EndsAt,
    AppCertificateKind Kind)
{
    /// <summary>
    /// Removal is suggested for expired, retired and Unknown certificates, so a credential whose kind
    /// could not be classified is still offered for removal; any kind not in this list is kept.
    /// </summary>
    public bool SuggestRemove => Kind is AppCertificateKind.Expired
                               or AppCertificateKind.Retired
                               or AppCertificateKind.Unknown;
}

// what the planner read out of the admin's tenant
public sealed class SetupPlan
{
    // the app to reuse
    public FoundApp? App { get; set; }

    // no app chosen yet and several apps were found
    public bool NeedsAppChoice => App is null && Apps.Count > 1;

    // nothing found, so setup creates one
    public bool CreatesApp => App is null && Apps.Count == 0;

    /// <summary>
    /// Every app found in the tenant; with App still null, an empty list means setup creates one
    /// and two or more mean the admin must choose.
    /// </summary>
    public List<FoundApp> Apps { get; } = new();
    public List<AppCertificate> Certificates { get; } = new();

    // required permissions the app does not carry yet
    public List<string> MissingPermissions { get; } = new();

    // permissions that are wider than required
    public List<string> BroadPermissions { get; } = new();

    // filled when the stored client id no longer points at an app
    public string? StoredClientIdNotFound { get; set; }

    // sharepoint site
    public string? SiteUrl { get; set; }
    public string? SiteName { get; set; }
    public string? SiteError { get; set; }
    /// <summary>
    /// Candidate sites as name and address pairs.
    /// </summary>
    public List<(string Name, string Address)> SiteChoices { get; } = new();

    // the mailbox
    public bool MailboxExists { get; set; }
    /// <summary>
    /// Null when it is not known whether the mailbox is shared.
    /// </summary>
    public bool? MailboxShared { get; set; }
}
