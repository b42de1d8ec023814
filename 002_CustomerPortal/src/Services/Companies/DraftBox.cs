using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// A dashed box of a structure draft: a person or company still to be chosen. <see cref="Label"/>
/// is a localizer key.
/// </summary>
public sealed record DraftBox(string Key, bool IsPerson, string Label, LegalForm Form = LegalForm.Unknown,
    StructureKind Kind = StructureKind.Auto);
