namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// KVK's list prices for what a company page does, and an estimate against them.
///
/// <para>
///   The pages behind the links below are the source; <see cref="PricesCheckedOn"/> is when
///   these figures were last compared against them.
/// </para>
///
/// <para>
///   The estimate is only that: a number of requests priced at what KVK charges for one.
///   Whether a request is charged, and how much, is KVK's to say.
/// </para>
/// </summary>
public static class KvkDataservicePricing
{
    /// <summary>
    /// A display value kept as text, not parsed as a date.
    /// </summary>
    public const string PricesCheckedOn = "2026-10-23";

    public const string TariffsUrl = "https://www.kvk.nl/tarieven/";
    public const string RequestUrl = "https://www.kvk.nl/dataservice-aanvragen/";

    public const string ConnectUrl =
        "https://www.kvk.nl/producten-bestellen/kvk-dataservice-aansluiten-bedrijf/";

    public const string ServiceModelUrl =
        "https://www.kvk.nl/producten-bestellen/kvk-dataservice-aansluiten-servicemodel/";

    public const string TestingUrl =
        "https://www.kvk.nl/producten-bestellen/kvk-dataservice-aansluiten-testen/";

    public const string FaqUrl =
        "https://www.kvk.nl/producten-bestellen/kvk-dataservice-aansluiten-veelgestelde-vragen/";

    public const string ProductUrl =
        "https://www.kvk.nl/producten-bestellen/kvk-dataservice-inschrijving/";

    /// <summary>Where the terms stand for access to the UBO details.</summary>
    public const string UboStatusUrl = "https://www.kvk.nl/ubo/status-uitbreiding-toegang-aanvragen/";

    /// <summary>Dataservice Inschrijving, per request.</summary>
    public const decimal InschrijvingPerRequest = 2.95m;

    /// <summary>One-off fee of a new connection (not per request).</summary>
    public const decimal ConnectionFee = 1279m;

    /// <summary>Dataservice UBO Register, per request.</summary>
    public const decimal UboPerRequest = 3.10m;

    /// <summary>What this many requests cost at this price.</summary>
    public static decimal Estimate(int requests, decimal pricePerRequest)
        => requests * pricePerRequest;
}
