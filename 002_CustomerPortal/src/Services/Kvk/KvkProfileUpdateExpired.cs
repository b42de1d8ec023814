namespace CustomerPortal.Services.Kvk;

/// <summary>
/// The sealed KVK answer posted back to <see cref="KvkProfileUpdate.ApplyAsync"/> has expired, was
/// changed, or belongs to another company: nothing is applied, and the details are fetched again.
/// </summary>
public class KvkProfileUpdateExpired() : Exception("The KVK answer has expired. Fetch the details again.");
