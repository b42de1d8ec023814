namespace CustomerPortal.Services.Integrations;

public enum IntegrationState
{
    /// <summary>Configured, but saying the thing is wrong.</summary>
    Error,
    /// <summary>Finishing, but everything did not come through cleanly.</summary>
    Attention,
    /// <summary>Saved, but not indicating any problem.</summary>
    Working,
    /// <summary>Nothing known — no test has been run, or the last days held no activity.</summary>
    Unknown,
    /// <summary>Not configured.</summary>
    NotSet,
}
