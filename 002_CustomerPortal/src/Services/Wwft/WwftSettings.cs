/*
 * Holds the WWFT module's settings and derives from them review intervals, review due dates, the
 * compliance regime and the load state of each sanctions list. A risk level maps to a month
 * interval through MonthsFor, and NextReviewDate passes that interval with RegimeMode to
 * ComplianceRegimes. The EU list and the national terrorism list keep their load state in flat
 * properties, which List gathers into SanctionsListState records and ActiveLists filters by their
 * On flag. Parse turns free-text country input into sorted, de-duplicated two-letter upper-case
 * codes. Nested objects hold the eID broker settings, and each has its own IsComplete check.
 */
using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Knobs for the WWFT module.
/// </summary>
public class WwftSettings
{
    /// <summary>Review intervals by risk, in months. A higher risk means more checking, sooner.</summary>
    public int LowRiskMonths { get; set; } = 60;
    public int StandardRiskMonths { get; set; } = 36;
    public int HighRiskMonths { get; set; } = 12;

    /// <summary>
    /// These constants repeat the property initialisers above. MaxMonths equals the low-risk
    /// default, so the longest default interval already sits at the cap.
    /// </summary>
    public const int DefaultLowMonths = 60;
    public const int DefaultStandardMonths = 36;
    public const int DefaultHighMonths = 12;
    public const int MaxMonths = 60;

    public int ClientCheckWeeks { get; set; } = 8;

    public const int DefaultClientCheckWeeks = 8;
    public const int MaxClientCheckWeeks = 26;

    public string RegimeMode { get; set; } = "auto";
    /// <summary>
    /// The regime is worked out again on each call from the given date, so the result can change as
    /// the date moves even while RegimeMode stays the same.
    /// </summary>
    public ComplianceRegime Regime(DateOnly today) => ComplianceRegimes.For(today, RegimeMode);

    /// <summary>
    /// Any value other than Low or High, including an undefined enum value, gets the standard
    /// interval. With the defaults, Low gives 60, High gives 12 and anything else gives 36.
    /// </summary>
    public int MonthsFor(WwftRiskLevel risk) => risk switch
    {
        WwftRiskLevel.Low => LowRiskMonths,
        WwftRiskLevel.High => HighRiskMonths,
        _ => StandardRiskMonths,
    };

    /// <summary>
    /// The interval comes from this instance's properties, so changing a risk's months changes
    /// every due date computed after that.
    /// </summary>
    public DateOnly NextReviewDate(DateOnly completedOn, WwftRiskLevel risk)
        => ComplianceRegimes.NextReviewDate(completedOn, risk, MonthsFor(risk), RegimeMode);

    /// <summary>
    /// Default high-risk third countries: the FATF black and grey lists, as the
    /// WWFT's ministerial regulation points to them.
    /// </summary>
    public List<string> HighRiskCountries { get; set; } = Parse(DefaultHighRiskCountries);

    /// <summary>
    /// Comma-separated ISO alpha-2 codes.
    /// </summary>
    public static readonly string DefaultHighRiskCountries = string.Join(",", HighRiskThirdCountries.Codes);

    public string SanctionsUrl { get; set; } =
        "https://webgate.ec.europa.eu/fsd/fsf/public/files/csvFullSanctionsList_1_1/content?token=dG9rZW4tMjAxNw";

    public bool AllowSimulated { get; set; }
    /// <summary>
    /// SanctionsUpdatedAt, SanctionsEntryCount and SanctionsError feed the "eu" record built by
    /// List.
    /// </summary>
    public DateTimeOffset? SanctionsUpdatedAt { get; set; }
    public int SanctionsEntryCount { get; set; }
    public string? SanctionsError { get; set; }

    public const string DefaultSanctionsUrl =
        "https://webgate.ec.europa.eu/fsd/fsf/public/files/csvFullSanctionsList_1_1/content?token=dG9rZW4tMjAxNw";

    /// <summary>
    /// The Dutch national terrorism list, as officially published.
    /// </summary>
    public string TerrorismListUrl { get; set; } =
        "https://www.rijksoverheid.nl/site/binaries/site-content/collections/documents/2015/08/27/nationale-terrorismelijst/ned-terrorismelijst.ods";

    public bool TerrorismListOn { get; set; } = true;
    public string TerrorismPageUrl { get; set; } = "https://www.rijksoverheid.nl/nationaleterrorismelijst";
    public const string DefaultTerrorismListUrl =
        "https://www.rijksoverheid.nl/site/binaries/site-content/collections/documents/2015/08/27/nationale-terrorismelijst/ned-terrorismelijst.ods";
    public const string DefaultTerrorismPageUrl = "https://www.rijksoverheid.nl/nationaleterrorismelijst";

    public bool InviteCustomerWhenDue { get; set; } = true;

    /// <summary>
    /// Whose eID signs the declaration: CM.com's iDIN, any OIDC eID broker,
    /// or simulated, which is demo only.
    /// </summary>
    public string IdentityProvider { get; set; } = IdentityProviders.None;

    /// <summary>
    /// Both nested objects start as new instances, so they are not null unless a setter assigns
    /// null.
    /// </summary>
    public OidcSettings Oidc { get; set; } = new();
    public CmIdinSettings CmIdin { get; set; } = new();

    /// <summary>Every known list that is switched on.</summary>
    public IEnumerable<SanctionsListState> ActiveLists =>
        SanctionsLists.All.Select(List).Where(l => l.On);

    /// <summary>
    /// UpdatedAt, EntryCount, Error and Warning feed the "nl-terror" record built by List.
    /// </summary>
    public DateTimeOffset? TerrorismUpdatedAt { get; set; }
    public int TerrorismEntryCount { get; set; }
    public string? TerrorismError { get; set; }
    public string? TerrorismWarning { get; set; }
    public string? TerrorismFoundUrl { get; set; }
    public string? TerrorismFoundReason { get; set; }
    public string? TerrorismUploaded { get; set; }

    /// <summary>
    /// Only "nl-terror" selects the terrorism list. Any other code, including an unknown one,
    /// yields the EU record with Code "eu", On fixed to true and no warning, so List("xx").Code is
    /// "eu".
    /// </summary>
    public SanctionsListState List(string code) => code switch
    {
        "nl-terror" => new(code, TerrorismListUrl, TerrorismListOn,
            TerrorismUpdatedAt, TerrorismEntryCount, TerrorismError, TerrorismWarning),
        _ => new("eu", SanctionsUrl, true, SanctionsUpdatedAt, SanctionsEntryCount, SanctionsError, null),
    };

    /// <summary>
    /// Example: " nl; de,xx1,Fr\n nl" splits into nl, de, xx1, Fr, nl. Upper-casing gives NL, DE,
    /// XX1, FR, NL. XX1 fails the length check, and Distinct and Order leave DE, FR, NL. Null or
    /// blank input gives an empty list.
    /// </summary>
    public static List<string> Parse(string? countries) => (countries ?? "")
        .Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(c => c.Trim().ToUpperInvariant())
        .Where(c => c.Length == 2 && c.All(char.IsAsciiLetterUpper))
        .Distinct()
        .Order()
        .ToList();
}

public class OidcSettings
{
    public string? Authority { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? ExtraParameters { get; set; }
    public string Scopes { get; set; } = "openid profile";
    public string NameClaim { get; set; } = "name";
    public string BirthDateClaim { get; set; } = "birthdate";
    public string TransactionClaim { get; set; } = "sub";

    /// <summary>
    /// Only Authority, ClientId and ClientSecret must be non-blank. The scopes and claim names have
    /// defaults, and ExtraParameters may stay null.
    /// </summary>
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(Authority)
        && !string.IsNullOrWhiteSpace(ClientId)
        && !string.IsNullOrWhiteSpace(ClientSecret);
}

public class CmIdinSettings
{
    /// <summary>
    /// MaskedToken is built from this value. For example, "abcdef12" shows as "…ef12", a token of
    /// four or fewer characters shows as "…", and null stays null.
    /// </summary>
    public string? MerchantToken { get; set; }
    public bool TestMode { get; set; } = true;

    /// <summary>
    /// The token rule lives in CmIdinProvider.IsValidToken, so any change to it changes what counts
    /// as complete here.
    /// </summary>
    public bool IsComplete => CmIdinProvider.IsValidToken(MerchantToken);

    /// <summary>The token's last four characters, never the whole token.</summary>
    public string? MaskedToken => MerchantToken is { Length: > 4 } token
        ? "…" + token[^4..]
        : MerchantToken is null ? null : "…";
}

public static class IdentityProviders
{
    public const string None = "none";
    public const string CmCom = "cmcom";
    public const string Oidc = "oidc";
    public const string Simulated = "simulated";

    /// <summary>
    /// None, the default for IdentityProvider, comes last in All.
    /// </summary>
    public static readonly string[] All = [CmCom, Oidc, Simulated, None];
}
