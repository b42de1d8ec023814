namespace CustomerPortal.Services.Companies;

/// <summary>The country codes a company profile stores; an empty country means the Netherlands.</summary>
public static class ProfileCountries
{
    public const string Netherlands = "NL";
}
