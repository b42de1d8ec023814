namespace CustomerPortal.Services.Companies;

using CustomerPortal.Data;
using System.Globalization;

/// <summary>
/// One of the natural persons who govern or own a <see cref="ClientKind"/> - and how many of them it needs before it
/// is complete. A <c>Min</c> of 2 is "at least two" (two vennoten). <c>AddRole</c> is the role a person added for this need gets.
/// </summary>
public sealed record PersonNeed(
    string Code,
    IReadOnlyList<CompanyRole> Roles,
    int Min,
    string Text,
    CompanyRole AddRole);

/// <summary>
/// How the portal sees a client, and what it needs before it is complete. Which legal forms lead to which kind is in <see cref="ClientKinds.Of"/>,
/// which is just a look up.
/// The rest is which <strong>data</strong> belong to which kind.
/// </summary>
public static class ClientKinds
{
    /// <summary>
    /// The template that any client has - no matter of its legal form.
    /// </summary>
    public const string NewClientTemplate = "new-client";

    public const string PrivateOwnerText = "{0}: the private client is not linked to their own person yet.";

    public const string SoleOwnerText = "{0}: no owner yet. The owner is a person, with their own e-mail address and login.";

    /// <summary>
    /// Classifies a legal form, together with the zzp flag, as a kind of client.
    /// </summary>
    public static ClientKind Of(LegalForm form, bool zzp)
    {
        // The zzp flag only counts for SoleProprietorship and Unknown. For every other form it is
        // ignored.
        if (form == LegalForm.SoleProprietorship)
        {
            return zzp ? ClientKind.Zzp : ClientKind.Sole;
        }

        if (form == LegalForm.Unknown && zzp)
        {
            return ClientKind.Zzp;
        }

        if (form == LegalForm.PrivateIndividual)
        {
            return ClientKind.Private;
        }

        // The remaining forms are grouped through their rule form, so variants map onto the base
        // form's kind. Member partnerships are recognised from the original form instead.
        var rule = LegalForms.RuleForm(form);

        if (rule is LegalForm.PrivateLimitedCompany or LegalForm.PublicLimitedCompany)
        {
            return ClientKind.Capital;
        }

        if (rule is LegalForm.GeneralPartnership or LegalForm.LimitedPartnership or LegalForm.ProfessionalPartnership
            || LegalForms.IsMemberPartnership(form))
        {
            return ClientKind.Partnership;
        }

        if (rule is LegalForm.Foundation or LegalForm.Association or LegalForm.Estate or LegalForm.TrustOrFund or LegalForm.Kerkgenootschap)
        {
            return ClientKind.NonProfit;
        }

        // Anything not matched above becomes Other. Other has structure, is in the trade register
        // and hides no checklist items.
        return ClientKind.Other;
    }

    /// <summary>
    /// The human-readable name of a kind.
    /// </summary>
    public static string Name(ClientKind kind) =>
        kind switch
        {
            ClientKind.Capital => "BV / NV",
            ClientKind.Partnership => "VOF / maatschap / CV",
            ClientKind.Sole => "Sole proprietorship (eenmanszaak)",
            ClientKind.Zzp => "ZZP (self-employed without staff)",
            ClientKind.NonProfit => "Foundation / association",
            ClientKind.Private => "Private individual",
            _ => "Others"
        };

    /// <summary>
    /// Whether the client is one natural person, not a company.
    /// </summary>
    public static bool IsNaturalPerson(ClientKind kind) => kind is ClientKind.Sole or ClientKind.Zzp or ClientKind.Private;

    /// <summary>
    /// If the client has an organisational structure we must capture.
    /// If not, just one person's record is needed.
    /// </summary>
    public static bool HasStructure(ClientKind kind) => !IsNaturalPerson(kind);

    /// <summary>
    /// The short-cut of <see cref="HasStructure(ClientKind)"/>. 
    /// </summary>
    public static bool HasStructure(LegalForm form, bool zzp) => HasStructure(Of(form, zzp));

    /// <summary>
    /// Determines if the client's information is in the handelsregister. 
    /// </summary>
    public static bool InTradeRegister(ClientKind kind) => kind != ClientKind.Private;

    /// <summary>
    /// Make a list of all the people required for a new or existing client, either with the determined legal form or with the 
    /// user declared legal form upon the first entry (so make sure you call Of with the same arguments and correct data).
    /// </summary>
    public static IReadOnlyList<PersonNeed> RequiredPersons(LegalForm form, bool zzp,
        StructureKind structureKind = StructureKind.Auto)
    {
        var kind = Of(form, zzp);

        // A natural person always needs exactly one person, Self for a private client and Owner
        // otherwise, whatever the structure kind.
        if (IsNaturalPerson(kind))
        {
            return [kind == ClientKind.Private
                ? new PersonNeed("private.self", [CompanyRole.Self], 1, PrivateOwnerText, CompanyRole.Self)
                : new PersonNeed("sole.owner", [CompanyRole.Owner], 1, SoleOwnerText, CompanyRole.Owner)];
        }

        // Only requirements of Missing severity become person needs. Other severities are not
        // counted for completeness.
        return LegalStructureRules.Requirements(form, structureKind)
            .Where(r => r.Severity == IssueSeverity.Missing)
            .Select(r => new PersonNeed(r.Code, r.Roles, r.Min, r.Text, r.AddRole))
            .ToList();
    }

    /// <summary>
    /// The needs for which fewer people hold one of their roles on the company than the need asks for.
    /// Eg. a static check between a person need (with a required role and a min. number of people) and the
    ///   current roles being fulfilled on the client. 
    /// </summary>
    public static List<PersonNeed> Unmet(IReadOnlyList<PersonNeed> needs, IEnumerable<(Guid PersonId, CompanyRole Role)> current)
    {
        // current is materialised once, because Count enumerates it again for every need.
        var all = current.ToList();

        // A need counts as unmet when fewer distinct people than Min hold one of its roles.
        // Example: Min 2, one person who is both partner and manager gives a count of 1, so the
        // need is unmet.
        return needs.Where(n => Count(n, all) < n.Min).ToList();
    }

    /// <summary>
    /// A need for one person gets only the name; a need for more people also gets the current count.
    /// </summary>
    public static object[] Args(PersonNeed need, string name, IEnumerable<(Guid PersonId, CompanyRole Role)> current) =>
        need.Min <= 1
            ? [name]
            : [name, Count(need, current).ToString(CultureInfo.InvariantCulture)];

    /// <summary>
    /// How many distinct people hold one of the roles in need.Roles.
    /// </summary>
    private static int Count(PersonNeed need, IEnumerable<(Guid PersonId, CompanyRole Role)> current) =>
        current.Where(r => need.Roles.Contains(r.Role)).Select(r => r.PersonId).Distinct().Count();

    /// <summary>
    /// One sentence in front of the people table - which people this kind of client requires. 
    /// </summary>
    public static string PeopleExplainer(ClientKind kind) =>
        kind switch
        {
            ClientKind.Capital => "A BV or NV needs at least one shareholder and one director. Each of them gets their own login with their own e-mail address.",
            ClientKind.Partnership =>
                "A VOF, maatschap or CV has partners (vennoten), at least two. Each partner gets their own login with their own e-mail address.",
            ClientKind.Sole => "An eenmanszaak is one person: the owner. No holding or structure. The owner gets their own login with their own e-mail address.",
            ClientKind.Zzp => "A zzp'er is one person: the owner. No holding or structure. The owner gets their own login with their own e-mail address.",
            ClientKind.NonProfit =>
                "A stichting or vereniging is run by its board (bestuurders), at least one. Each board member gets their own login with their own e-mail address.",
            ClientKind.Private => "A private client is the person themselves, with their fiscal partner if any. Each gets their own login with their own e-mail address.",
            _ => "Record the owners and directors as far as they are known. Each gets their own login with their own e-mail address."
        };

    /// <summary>
    /// The default templates a client of this kind gets when we create it, in order.
    /// </summary>
    public static IReadOnlyList<string> DefaultTemplates(ClientKind kind) =>
        kind switch
        {
            ClientKind.Capital => ["new-client", "annual-accounts-bv"],
            ClientKind.Partnership => [NewClientTemplate, "annual-accounts-partnership"],
            ClientKind.Sole or ClientKind.Zzp => [NewClientTemplate, "sole-proprietorship"],
            ClientKind.Private => [NewClientTemplate, "ib-private"],
            _ => [NewClientTemplate]
        };

    /// <summary>
    /// Whether a checklist item makes sense for this kind - the rest are <em>hidden</em>, not deleted, so a wrong guess at the legal form removes nothing. The mapping is data, not law.
    /// </summary>
    public static bool Fits(ClientKind kind, string? itemKey)
    {
        // An item without a key is never hidden.
        if (itemKey == null)
        {
            return true;
        }

        // Kinds without a set here, including Capital, Partnership and Other, show every item.
        HashSet<string> hidden = kind switch
        {
            ClientKind.Private => NotForPrivate,
            ClientKind.Sole or ClientKind.Zzp => NotForSole,
            ClientKind.NonProfit => NotForNonProfit,
            _ => []
        };

        return !hidden.Contains(itemKey);
    }

    /// <summary>
    /// Whether a tab of the client page is shown for this kind.
    /// </summary>
    public static bool ShowsTab(ClientKind kind, string tab) =>
        tab switch
        {
            "tab-structure" => HasStructure(kind),
            "tab-locations" => InTradeRegister(kind),
            _ => true
        };

    /// <summary>
    /// A private individual has no KVK extract and no UBO structure.
    /// </summary>
    private static readonly HashSet<string> NotForPrivate = ["kvk.extract", "company.ubo-structure", "identity.ubo"];

    /// <summary>
    /// A eenmanszaak/zzp'er is one person and no holding.
    /// </summary>
    private static readonly HashSet<string> NotForSole = ["company.ubo-structure", "identity.ubo"];

    /// <summary>
    /// A stichting or vereniging is not an owned corporation.
    /// </summary>
    private static readonly HashSet<string> NotForNonProfit = ["company.ubo-structure"];
}
