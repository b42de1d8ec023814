namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// A dataservice product call (protocol §11). All products share the same <c>Varianten</c> SOAP
/// envelope (<c>KvkSoapEnvelope.Build</c>) and the same shape of answer, so on top of those they contribute
/// what sets them apart: the SOAP <c>Action</c>, the endpoint URL per environment and the request
/// namespace/element template.
/// </summary>
/// <param name="Key">Identifies the dataservice product (e.g. <c>ubo-uittreksel</c>) for the catalog.</param>
/// <param name="Action">The SOAP action belonging to the product.</param>
/// <param name="ToTest">Endpoint URL in the Test environment (<c>PP</c>).</param>
/// <param name="ToProduction">Endpoint URL in the Production environment (<c>Productie</c>).</param>
/// <param name="RequestNamespace">Default namespace of the request element.</param>
/// <param name="RequestElement">Name of the request element (carries the <c>Request</c> suffix).</param>
public sealed record KvkDataserviceProduct(
    string Key,
    string Action,
    string ToTest,
    string ToProduction,
    string RequestNamespace,
    string RequestElement)
{
    /// <summary>
    /// <c>ophalenInschrijving</c> — the complete extract of a register entry.
    /// </summary>
    public static readonly KvkDataserviceProduct Inschrijving = new(
        Key: "inschrijving",
        Action: "http://es.kvk.nl/ophalenInschrijving",
        ToTest: "http://es.kvk.nl/kvk-dataservicePP/2015/02",
        ToProduction: "http://es.kvk.nl/kvk-Dataservice/2015/02",
        RequestNamespace: "http://schemas.kvk.nl/schemas/hrip/dataservice/2015/02",
        RequestElement: "ophalenInschrijvingRequest");

    /// <summary>
    /// <see cref="UboUittreksel"/> — the UBO extract.
    /// <para>
    /// <see cref="UboUittreksel"/> has no Test environment → <see cref="ToTest"/> is empty.
    /// </para>
    /// </summary>
    public static readonly KvkDataserviceProduct UboUittreksel = new(
        Key: "ubo-uittreksel",
        Action: "http://es.kvk.nl/opvragenKvkUittrekselUboRegister",
        ToTest: "",
        ToProduction: "http://es.kvk.nl/KVK-Dataservice/2018/01",
        RequestNamespace: "http://schemas.kvk.nl/schemas/hrip/kvk-uittreksel-ubo-register/2018/01",
        RequestElement: "opvragenKvkUittrekselUboRegisterRequest");

    /// <summary>
    /// The endpoint URL for the given <paramref name="environment"/>: Production (<c>Productie</c>) or Test
    /// (<c>PP</c>).
    /// </summary>
    public string To(KvkDataserviceEnvironment environment) =>
        environment == KvkDataserviceEnvironment.Production ? ToProduction : ToTest;
}
