/*
 * Builds the localized price line from the fixed part, the per-client part and their total for the
 * client count.
 */
using System.Globalization;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Licensing;

/// <summary>The price line of the usage report.</summary>
public static class PriceText
{
    public static string MonthLine(IStringLocalizer L, PriceSheet price, int clients)
    {
        // With N2 under nl-NL, 1234.5 shows as 1.234,50: dots group the thousands and a comma
        // marks the decimals.
        var nl = CultureInfo.GetCultureInfo("nl-NL");
        return L["Price for {0} active clients: € {1} (€ {2} fixed + € {3} per client)", clients,
            PriceSheet.Total(price.Fixed, price.PerClient, clients).ToString("N2", nl),
            price.Fixed.ToString("N2", nl), price.PerClient.ToString("N2", nl)];
    }
}
