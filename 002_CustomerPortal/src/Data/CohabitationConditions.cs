using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// The conditions of the five-condition cohabitation test (samenwoontoets, samenwonen in fiscale zin,
/// CORRESP 50). Two people are fiscal partners as from the first day of the year in which they comply
/// for at least the last six months of that year. Conditions 1–6 are answered by the client (each
/// conditie is te tonen). Condition 7 — same address — is checked by staff against the portal's
/// resident-address proposals and the registered addresses, so it is never shown to the client.
/// </summary>
[Flags]
public enum CohabitationConditions
{
    /// <summary>
    /// Zero means no condition is met. Each named value is one bit, and combinations are stored as
    /// their sum.
    /// </summary>
    None                  = 0,
    [Display(Name = "Notarial cohabitation contract")]
    NotarialContract      = 1 << 0,   // 1. samenlevingsovereenkomst
    [Display(Name = "A child together")]
    ChildTogether         = 1 << 1,   // 2. gezamenlijke verzorging en opvoeding van kind(eren), IB-tabel 2.4.3
    [Display(Name = "One recognised the other's child")]
    RecognisedChild       = 1 << 2,   // 3. erkenning kind (art. 1.199 BW)
    [Display(Name = "Registered as partners in a pension scheme")]
    PensionPartner        = 1 << 3,   // 4. geregistreerd in pensioenregeling als partner
    [Display(Name = "Jointly own the home they live in")]
    JointHome             = 1 << 4,   // 5. gezamenlijke eigendom van een woning (IB-tabel 2.4.4)
    /// <summary>
    /// This is bit 5 although it is condition 2b. Bit positions do not follow the condition
    /// numbering, and renumbering them would change stored combinations.
    /// </summary>
    [Display(Name = "A minor child of either registered at the address")]
    MinorChildAtAddress   = 1 << 5,   // 2b. minderjarig kind van een van beiden op hetzelfde adres
    [Display(Name = "Fiscal partners the year before")]
    PartnerPreviousYear   = 1 << 6,   // 6. het voorgaande jaar fiscale partners (transitieregel IB-tabel 2.1)
    /// <summary>
    /// Bit 20 (1,048,576) is kept apart from the client bits 0–6, which add up to at most 127.
    /// Masking with 127 leaves only the client's answers.
    /// </summary>
    [Display(Name = "Registered at the same address (checked by staff)")]
    SameAddress           = 1 << 20,  // 7. same address — staff only, confirmed against the portal/BRP
}
