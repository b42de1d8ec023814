using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Pages.Admin.Recognition;

/// <summary>The steps offered around a stroke, where the answer is posted, and the values that travel with it.</summary>
public sealed record TeachGuideView(
    IReadOnlyList<GuideStep> Steps,
    string Action,
    string ValueUrl,
    IReadOnlyDictionary<string, string> Hidden,
    int? Step = 2,
    string? RegionUrl = null);
