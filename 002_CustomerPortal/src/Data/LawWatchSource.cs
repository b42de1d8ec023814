namespace CustomerPortal.Data;

/// <summary>Which publication stream a law-watch baseline entry belongs to.</summary>
public enum LawWatchSource
{
    /// <summary>Staatsblad / Rijksoverheid — selected regulations from wetten.overheid.nl.</summary>
    Wetten = 0,

    /// <summary>Belastingdienst rekenmodules page.</summary>
    Belastingdienst = 1,
}
