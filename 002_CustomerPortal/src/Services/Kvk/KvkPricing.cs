namespace CustomerPortal.Services.Kvk;

/// <summary>
/// What one KVK lookup conversation is expected to cost. This is an estimate
/// only. Prices can change, so the date the prices were checked travels with
/// the number.
/// </summary>
public static class KvkPricing
{
    /// <summary>When the numbers below were last confirmed.</summary>
    public const string PricesCheckedOn = "2026-10-11";

    /// <summary>Base access fee per month, ex BTW.</summary>
    public const decimal MonthlyFee = 6.40m;

    /// <summary>Cost of one search call.</summary>
    public const decimal ZoekenPerQuery = 0.00m;

    /// <summary>Basic company record, ex BTW.</summary>
    public const decimal BasisprofielPerQuery = 0.02m;

    /// <summary>Branch list, ex BTW.</summary>
    public const decimal VestigingenPerQuery = 0.02m;

    /// <summary>Branch record, ex BTW.</summary>
    public const decimal VestigingsprofielPerQuery = 0.02m;

    /// <summary>
    /// Expected ex-BTW cost of a conversation: the monthly fee plus each
    /// query count times its price.
    /// </summary>
    public static decimal Estimate(int zoeken, int basisprofiel, int vestigingen = 0, int vestigingsprofiel = 0)
        => MonthlyFee
           + zoeken * ZoekenPerQuery
           + basisprofiel * BasisprofielPerQuery
           + vestigingen * VestigingenPerQuery
           + vestigingsprofiel * VestigingsprofielPerQuery;
}
