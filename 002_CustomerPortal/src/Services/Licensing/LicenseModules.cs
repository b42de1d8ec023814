namespace CustomerPortal.Services.Licensing;

/// <summary>The switches a license key can carry. New switches are
/// add-ons, not upgrades.</summary>
public static class LicenseModules
{
    /// <summary>Recognition packs: gift aid, donor stewardship,
    /// volunteering.</summary>
    public const string RecognitionPacks = "recognition-packs";

    /// <summary>
    /// The list of add-on codes the issuing side can put in a key. A code added here only has an
    /// effect where HasModule is asked for it.
    /// </summary>
    public static readonly IReadOnlyList<string> Known = new[]
    {
        RecognitionPacks
    };
}
