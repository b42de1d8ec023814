using CustomerPortal.Data;

namespace CustomerPortal.Services.Kvk.Dataservice;

// What one fetch produced: the bookkeeping row always, the inschrijving only when KVK returned one.
public sealed record KvkFetchResult(
    KvkDataserviceFetch Fetch,
    KvkInschrijving? Inschrijving,
    KvkDataserviceError? Error)
{
    // Ok only without an error and with an inschrijving that has the product.
    public bool Ok => Error is null && (Inschrijving?.HasProduct ?? false);
}
