namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>The person types the responses carry.</summary>
public enum KvkPersonKind
{
    /// <summary>
    /// NaturalPerson is the default value.
    /// </summary>
    NaturalPerson,
    LegalEntity,
    Partnership,
    SoleProprietorshipWithOwners,
    ForeignCompany,
    /// <summary>Legal entity in formation.</summary>
    LegalEntityInFormation,
    /// <summary>
    /// Other is the fallback for types not listed.
    /// </summary>
    NamedPerson,
    ClosedParent,
    Other,
}
