namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// Which endpoint of the Dataservice a number belongs to. Kept separate from
/// <see cref="KvkEnvironment"/>.
/// </summary>
public enum KvkDataserviceEnvironment
{
    /// <summary>
    /// Kept apart from KvkEnvironment, though the numbers are the same. Test is the default.
    /// </summary>
    Test = 0,

    Production = 1,
}
