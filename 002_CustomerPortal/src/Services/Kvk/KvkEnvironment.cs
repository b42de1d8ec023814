namespace CustomerPortal.Services.Kvk;

/// <summary>
/// Which endpoint a key belongs to.
/// </summary>
public enum KvkEnvironment
{
    /// <summary>
    /// Test is 0, so an unset value means the test endpoint.
    /// </summary>
    Test = 0,

    Production = 1,
}
