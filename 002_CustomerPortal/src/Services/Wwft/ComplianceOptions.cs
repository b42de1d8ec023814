namespace CustomerPortal.Services.Wwft;

/// <summary>The regulation the portal works under today, from the Wwft settings (mode and date).</summary>
public class ComplianceOptions(WwftSettingsStore settings, TimeProvider clock)
{
    private ComplianceRegime? regime;

    public ComplianceRegime Regime =>
        regime ??= settings.GetAsync().GetAwaiter().GetResult().Regime(WwftService.Today(clock));
}
