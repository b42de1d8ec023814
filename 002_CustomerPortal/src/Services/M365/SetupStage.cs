namespace CustomerPortal.Services.M365;

/// <summary>What the browser shows while the service account is being set up.</summary>
public enum SetupStage
{
    /// <summary>In Microsoft's sign-in page — nothing the portal has been asked is wrong yet.</summary>
    SignIn,
    /// <summary>Signed in and working out what is still missing.</summary>
    Plan,
    /// <summary>
    /// Done and Failed are the two end states.
    /// </summary>
    Done,
    Failed,
}
