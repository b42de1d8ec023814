using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;

public enum EdgeSource
{
    /// <summary>The company belongs to the client itself — under the other, the client sits on top.</summary>
    Parent,
    /// <summary>The client's own parent company directing the company they own.</summary>
    ParentDirector,
    /// <summary>A structure decided directly on the structure page — <see cref="CompanyRelation"/>.</summary>
    Relation,
    /// <summary>An administration-office holding.</summary>
    Certificate,
    /// <summary>A function named in a document — directing the company the person sits
    /// above, not owning it.</summary>
    PersonRole,
    /// <summary>An uploaded extract the advisor hasn't accepted yet — drawn on the same
    /// structure, but not yet something anyone relies on.</summary>
    Draft,
}
