using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>The fiscal details entered for a relation.</summary>
public sealed record FiscalInput(
    DateOnly? Since,
    DateOnly? Until,
    FiscalSeparation Separation,
    DateOnly? SeparatedSince,
    CohabitationConditions Conditions,
    bool WholeYearChoice);
