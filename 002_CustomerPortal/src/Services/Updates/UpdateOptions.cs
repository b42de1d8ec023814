namespace CustomerPortal.Services.Updates;

/// <summary>The Updates section of the settings: where the list of published versions is read.</summary>
public sealed class UpdateOptions
{
    /// <summary>The address of the version list (JSON). Empty: no list is read, and every check fails
    /// with that reason.</summary>
    public string? ListUrl { get; set; }

    public string EffectiveListUrl => ListUrl?.Trim() ?? "";
}
