using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// How an identity attribute was verified (Dutch AML guidance keeps record-keeping in a
/// risk-based spirit; the PortalOwner records the choice per person, formalities 3.1). None
/// means not verified via a recognised method — a verification gap a later risk-based
/// assessment may still judge acceptable (ADR-025: documented, not decided).
/// </summary>
public enum WwftVerificationMethod
{
    /// <summary>
    /// None is zero, so a verification method left unset records a verification gap rather than a
    /// recognised method.
    /// </summary>
    [Display(Name = "Not verified")]                    None = 0,

    [Display(Name = "ID document seen in person")]      IdDocumentInPerson = 1,

    [Display(Name = "Copy of ID document")]             IdDocumentCopy = 2,

    [Display(Name = "iDIN")]                             Idin = 3,

    [Display(Name = "Trade register extract (KvK)")]    TradeRegister = 4,

    /// <summary>
    /// Other is 9, which leaves 5–8 free for further recognised methods. Keep the existing numbers,
    /// because the records refer to them.
    /// </summary>
    [Display(Name = "Other")]                           Other = 9,
}
