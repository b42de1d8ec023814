using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// Role of a person within a company. Standard closed list.
/// "Private client" / Self is a role the way private clients have it: the same self row a company
/// has, holding their own account(s). Fiduciary (derdengeldenrekening) accounts are entered as a
/// separate row on the fiduciaries' company, never as a second role on an individual.
/// </summary>
public enum CompanyRole
{
    /// <summary>
    /// Numbering starts at 1, so a zero (an unset field) matches no role. Keep the numbers fixed,
    /// because saved roles refer to them.
    /// </summary>
    [Display(Name = "Owner")]                 Owner = 1,
    [Display(Name = "Partner")]               Partner = 2,
    [Display(Name = "Limited partner")]       LimitedPartner = 3,
    [Display(Name = "Shareholder")]           Shareholder = 4,
    [Display(Name = "Director")]              Director = 5,
    [Display(Name = "Supervisory director")]  SupervisoryDirector = 6,
    [Display(Name = "Authorised signatory")]  AuthorisedSignatory = 7,
    [Display(Name = "Contact")]               Contact = 8,
    [Display(Name = "Employee")]              Employee = 9,
    /// <summary>
    /// The member is named Self but shown as "Private client". Search for both when tracing where
    /// this role is used.
    /// </summary>
    [Display(Name = "Private client")]        Self = 10,   // row holding the client's own account(s)
    [Display(Name = "Member")]                Member = 11,
    [Display(Name = "Certificate holder")]    CertificateHolder = 12,
    [Display(Name = "Beneficiary")]          Beneficiary = 13,   // begunstigde (trust/stichting)
    [Display(Name = "Actual control")]       ActualControl = 14, // feitelijk zeggenschap
    [Display(Name = "Voting rights")]
    VotingRights = 15,   // stemrechten
    [Display(Name = "Founder")]              Founder = 16,       // stichter
    [Display(Name = "Protector")]            Protector = 17,
    [Display(Name = "Parent company")]       ParentCompany = 18,
    [Display(Name = "Accountant")]           Accountant = 19,
}
