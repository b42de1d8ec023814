using CustomerPortal.Data;
using CustomerPortal.Services.Companies;

namespace CustomerPortal.Services.LawWatch;

/// <summary>The facts about one client the matcher reasons on.</summary>
public sealed record ClientFacts(
    Guid CustomerId,
    string Name,
    Guid AccountManagerId,
    LegalForm LegalForm,
    bool IsEmployer,
    bool IsLandlord,
    bool IsZzp,
    bool HasVatNumber,
    bool HasHome,
    bool HasWage,
    decimal? Box3Estimate)
{
    /// <summary>True at an individual; a company and an entrepreneur is one legal form.</summary>
    public bool IsPrivate => LegalForm == LegalForm.PrivateIndividual;

    /// <summary>A zzp- or shop-keeping legal form, or a zzp check-box — the entrepreneur items.</summary>
    public bool IsEntrepreneur => IsZzp || LegalForms.RuleForm(LegalForm) is LegalForm.SoleProprietorship
        or LegalForm.GeneralPartnership or LegalForm.LimitedPartnership or LegalForm.ProfessionalPartnership;

    /// <summary>A company — its items are the vennootschapsbelasting's, not the inkomstenbelasting's.</summary>
    public bool IsCompany => LegalForms.RuleForm(LegalForm) is LegalForm.PrivateLimitedCompany
        or LegalForm.PublicLimitedCompany or LegalForm.Cooperative;
}

/// <summary>One reason a client matches one item.</summary>
public sealed record MatchReason(string Text, decimal? Amount = null);

/// <summary>One matched client with its reasons.</summary>
public sealed record ClientMatch(ClientFacts Client, IReadOnlyList<MatchReason> Reasons);
