namespace CustomerPortal.Pages.Admin.TaxRules;

/// <summary>Limits of the tax rules page's form fields.</summary>
public static class TaxRuleLimits
{
    /// <summary>The longest reason the value form takes.</summary>
    public const int ReasonMaxLength = 500;
}
