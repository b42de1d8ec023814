using System;
using System.Collections.Generic;
using System.Linq;
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// The roles a structural edge may carry. The control-structure editor and the person edit page
/// both use them.
/// </summary>
public static class StructureRoles
{
    /// <summary>
    /// The structural roles: those that may appear on an edge in a snapshot.
    /// </summary>
    public static readonly IReadOnlyList<CompanyRole> All =
    [
        CompanyRole.Shareholder,
        CompanyRole.CertificateHolder,
        CompanyRole.Partner,
        CompanyRole.LimitedPartner,
        CompanyRole.Member,
        CompanyRole.Owner,
        CompanyRole.Director,
        CompanyRole.SupervisoryDirector,
        CompanyRole.Founder,
        CompanyRole.Beneficiary,
        CompanyRole.VotingRights,
        CompanyRole.ActualControl,
    ];

    /// <summary>Whether a role is structural: to say it without also deciding whether it may be tied to a company.</summary>
    public static bool IsStructural(CompanyRole role) => All.Contains(role);

    /// <summary>Whether a role may carry a percentage. Board and supervisory roles may not.</summary>
    public static bool HasPercent(CompanyRole role) => role switch
    {
        CompanyRole.Shareholder
            or CompanyRole.Partner
            or CompanyRole.LimitedPartner
            or CompanyRole.Member
            or CompanyRole.CertificateHolder
            or CompanyRole.Owner
            or CompanyRole.VotingRights => true,
        _ => false,
    };

    /// <summary>
    /// Whether a role carries an interest in the company. By contrast, a Member is a part of the association,
    /// and there is a member's <b>voting rights</b> (art. 2:28): one that has the right to vote, but no interest.
    /// </summary>
    public static bool IsOwnership(CompanyRole role) => role switch
    {
        CompanyRole.Shareholder
            or CompanyRole.Partner
            or CompanyRole.LimitedPartner
            or CompanyRole.CertificateHolder
            or CompanyRole.VotingRights
            or CompanyRole.Owner => true,
        _ => false,
    };

    /// <summary>
    /// Roles that most likely apply to the relation at hand. How a legal form is shown is decided by the
    /// underlying structure rule: a form that copies another's structure is listed under that structure's name.
    /// </summary>
    public static IReadOnlyList<CompanyRole> Likely(LegalForm form, StructureKind kind, bool fromPerson)
        => LikelyOf(LegalForms.RuleForm(form), LegalStructureRules.KindOf(form, kind), fromPerson);

    /// <summary>
    /// The form and kind arrive already resolved by Likely, so a form that copies another's
    /// structure lands on that structure's case; each list is ordered with the most likely role
    /// first.
    /// </summary>
    private static IReadOnlyList<CompanyRole> LikelyOf(LegalForm form, StructureKind kind, bool fromPerson) => form switch
    {
        LegalForm.SoleProprietorship => fromPerson
            // From a person, the proprietor owns it; from a company, the company directs it.
            ? [CompanyRole.Owner]
            : [CompanyRole.Director],
        LegalForm.GeneralPartnership or LegalForm.ProfessionalPartnership => [CompanyRole.Partner],
        LegalForm.LimitedPartnership => [CompanyRole.Partner, CompanyRole.LimitedPartner],
        LegalForm.Foundation => kind == StructureKind.Stak
            ? [CompanyRole.CertificateHolder, CompanyRole.Director, CompanyRole.Beneficiary]
            : [CompanyRole.Director, CompanyRole.Beneficiary, CompanyRole.Founder],
        // Associations and their kin: members, the board, and a supervisory board beside it.
        LegalForm.Association or LegalForm.Cooperative or LegalForm.HomeownersAssociation or LegalForm.MutualInsurance =>
            [CompanyRole.Member, CompanyRole.Director, CompanyRole.SupervisoryDirector],
        LegalForm.TrustOrFund =>
            [CompanyRole.Beneficiary, CompanyRole.Founder, CompanyRole.Director],
        LegalForm.Kerkgenootschap or LegalForm.PublicLawEntity =>
            [CompanyRole.Director, CompanyRole.SupervisoryDirector],
        _ => kind == StructureKind.Stak
            ? [CompanyRole.CertificateHolder, CompanyRole.Director, CompanyRole.Beneficiary]
            : [CompanyRole.Shareholder, CompanyRole.Director, CompanyRole.SupervisoryDirector],
    };

    /// <summary>
    /// Name of a role in the wording of the legal form, as <see cref="LegalFormRoles.Name(CompanyRole,LegalForm)"/>
    /// gives it on the entity itself. A form that follows another form's rules gets that form's wording.
    /// </summary>
    public static string Name(CompanyRole role, LegalForm form)
    {
        // A member partnership keeps its own form; any other form is named after its rule form (<see cref="LegalForms.RuleForm"/>).
        var f = LegalForms.IsMemberPartnership(form) ? form : LegalForms.RuleForm(form);
        // Only these three pairs get a wording of their own; every other role is named by
        // LegalFormRoles against the original form, not the resolved one, so its own wording
        // decides.
        return role switch
        {
            CompanyRole.SupervisoryDirector when f is LegalForm.Foundation or LegalForm.Association or LegalForm.Cooperative or LegalForm.MutualInsurance =>
                "Supervisory board member",
            CompanyRole.Founder when f == LegalForm.TrustOrFund => "Founder (settlor)",
            CompanyRole.Director when f == LegalForm.TrustOrFund => "Trustee or director",
            _ => LegalFormRoles.Name(role, form),
        };
    }
}
