namespace CustomerPortal.Services.Licensing;

/// <summary>
/// Where the portal finds the operator's price for the upgrade: a small file the supplier
/// publishes, so the price can change at any moment and every operator sees the same number.
/// Configuration key: <c>Licensing:PriceFileUrl</c>.
/// </summary>
public sealed class PriceFileOptions
{
    /// <summary>
    /// Configuration section holding PriceFileUrl.
    /// </summary>
    public const string Section = "Licensing";

    /// <summary>The default address of the price file.</summary>
    public const string DefaultUrl = "https://welvovia.nl/customerportal/prijs.ini";

    /// <summary>Overrides the file's address; empty or absent means <see cref="DefaultUrl"/>.</summary>
    public string? PriceFileUrl { get; set; }

    /// <summary>The address a copy should read, including the default.</summary>
    public string EffectiveUrl =>
        string.IsNullOrWhiteSpace(PriceFileUrl) ? DefaultUrl : PriceFileUrl.Trim();
}
