using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// Een voorgestelde oplossing voor een gevonden probleem, met een label en optioneel de verbinding en de rol waar de oplossing op slaat.
/// </summary>
public sealed record StructureFix(StructureFixKind Kind, string Label, string? EdgeRef = null, CompanyRole? Role = null);

/// <summary> A term identified by its <see cref="Key"/>.</summary>
public sealed record Term(string Key);

/// <summary> A problem found in the structure, tied to a node (and optionally an edge), with a code, a text with optional arguments, a <see cref="Severity"/> and the fixes that can be offered.</summary>
public sealed record StructureIssue(string Node, string NodeName, string Code, string Text, object[]? Args, IssueSeverity Severity, IReadOnlyList<StructureFix> Fixes, string? EdgeRef = null, bool WithName = true);

/// <summary> The outcome of a rule check: whether it is <see cref="Allowed"/>, an optional text with arguments, and optionally the role to use <see cref="Instead"/>.</summary>
public sealed record RuleVerdict(bool Allowed, string? Text = null, object[]? Args = null, CompanyRole? Instead = null)
{
    /// <summary>
    /// Shared verdict for an allowed check, with no text, arguments or alternative role.
    /// </summary>
    public static readonly RuleVerdict Ok = new(true);
}

/// <summary> The holder side of a rule check: a person or an entity with a legal form.</summary>
public sealed record RuleHolder(bool IsPerson, LegalForm Form, string Name)
{
    /// <summary>
    /// A person has no legal form, so the form is always Unknown; rules must check IsPerson rather
    /// than the form.
    /// </summary>
    public static RuleHolder Person(string name) => new(true, LegalForm.Unknown, name);
}

/// <summary> The target side of a rule check. <see cref="IsStak"/> tells whether the target is a trust office foundation.</summary>
public sealed record RuleTarget(LegalForm Form, string Name, StructureKind Kind = StructureKind.Auto)
{
    /// <summary>
    /// A target counts as a trust office foundation by an explicit Stak kind, by the dedicated
    /// legal form, or by name alone when the form is unset or a plain foundation. Any other form
    /// never counts by name.
    /// </summary>
    public bool IsStak => Kind == StructureKind.Stak || Form == LegalForm.StichtingAdministratiekantoor || ((Form == default || Form == LegalForm.Foundation) && CompanyStructure.IsStakName(Name));
}
