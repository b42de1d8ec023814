/*
 * Closed list of legal forms a company can have, each with an English label that, for Dutch forms,
 * adds the local name in brackets.
 */
using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

public enum LegalForm
{
    /// <summary>
    /// Unknown is 0, the enum default, so a value that was never assigned shows as "Not set".
    /// </summary>
    [Display(Name = "Not set")]                                  Unknown = 0,
    /// <summary>
    /// Every value is written out explicitly, so reordering these lines leaves each member's number
    /// unchanged.
    /// </summary>
    [Display(Name = "Sole proprietorship (eenmanszaak)")]        SoleProprietorship = 1,
    [Display(Name = "General partnership (VOF)")]                GeneralPartnership = 2,
    [Display(Name = "Private limited company (BV)")]             PrivateLimitedCompany = 3,
    [Display(Name = "Foundation (stichting)")]                   Foundation = 4,
    [Display(Name = "Public limited company (NV)")]              PublicLimitedCompany = 5,
    [Display(Name = "Limited partnership (CV)")]                 LimitedPartnership = 6,
    [Display(Name = "Professional partnership (maatschap)")]     ProfessionalPartnership = 7,
    [Display(Name = "Private individual")]                       PrivateIndividual = 8,
    [Display(Name = "Association (vereniging)")]                 Association = 9,
    [Display(Name = "Cooperative (coöperatie)")]                 Cooperative = 10,
    [Display(Name = "Owners' association (VvE)")]                HomeownersAssociation = 11,
    [Display(Name = "Mutual insurance society (onderlinge waarborgmaatschappij)")] MutualInsurance = 12,
    [Display(Name = "Foreign legal entity")]                     ForeignEntity = 13,
    [Display(Name = "Trust or fund")]                            TrustOrFund = 14,
    /// <summary>
    /// Some members keep the Dutch term as their name (StichtingAdministratiekantoor,
    /// Kerkgenootschap, EESV, Rederij), while their label carries the English wording.
    /// </summary>
    [Display(Name = "Trust office foundation (STAK)")]          StichtingAdministratiekantoor = 15,
    [Display(Name = "Church (kerkgenootschap)")]                 Kerkgenootschap = 16,
    [Display(Name = "European company (SE)")]                    EuropeanCompany = 17,
    [Display(Name = "European cooperative society (SCE)")]       EuropeanCooperative = 18,
    [Display(Name = "European economic interest grouping (EESV)")] EESV = 19,
    [Display(Name = "Shipping partnership (rederij)")]           Rederij = 20,
    [Display(Name = "Public-law entity (publiekrechtelijke rechtspersoon)")] PublicLawEntity = 21,
    [Display(Name = "Estate (nalatenschap)")]                    Estate = 22,
    /// <summary>
    /// Other sits at 99, apart from the run 1..22, so forms numbered 23 and up still come before it
    /// by value.
    /// </summary>
    [Display(Name = "Other")]                                    Other = 99,
}
