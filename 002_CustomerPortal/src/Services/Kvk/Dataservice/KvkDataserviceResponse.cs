namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>The reply to one call to the Dataservice: the body, or the error (requirement 8).</summary>
/// <param name="ReachedKvk">Whether KVK answered.</param>
/// <param name="BodyXml">The Body of the message; null when there is no reply.</param>
/// <param name="Error">What went wrong with the technical call.</param>
/// <param name="SignatureCheck">The outcome of the signature check.</param>
/// <param name="MessageId">The MessageId of the reply — for the log.</param>
/// <param name="Attempts">How many times the call was sent.</param>
public sealed record KvkDataserviceResponse(
    bool ReachedKvk,
    string? BodyXml,
    KvkDataserviceError Error,
    string SignatureCheck,
    string MessageId,
    int Attempts);
