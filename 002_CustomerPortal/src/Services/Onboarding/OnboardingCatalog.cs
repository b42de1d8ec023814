namespace CustomerPortal.Services.Onboarding;

/// <summary>One step of the web steps: its number, title and what it is for.</summary>
public sealed record OnboardingStep(int Number, string Title, string Explainer);

/// <summary>One downloadable part of onboarding ("Documents to fill in"), with its section, title,
/// description and document type.</summary>
public sealed record OnboardingDocument(string Key, string Section, string Title, string? Description = null, string? DocumentType = null);
