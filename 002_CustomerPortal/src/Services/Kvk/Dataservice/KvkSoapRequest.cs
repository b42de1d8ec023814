namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>A built, signed SOAP request (protocol §15.5).</summary>
/// <param name="Xml">The complete <c>soapenv:Envelope</c>, ready to send.</param>
/// <param name="MessageId">The <c>wsa:MessageID</c> belonging to this request, used to correlate the reply (§15.4).</param>
/// <param name="Created">The <c>wsu:Timestamp/wsu:Created</c> from the envelope.</param>
/// <param name="Expires">The <c>wsu:Timestamp/wsu:Expires</c> from the envelope.</param>
public sealed record KvkSoapRequest(string Xml, string MessageId, DateTimeOffset Created, DateTimeOffset Expires);
