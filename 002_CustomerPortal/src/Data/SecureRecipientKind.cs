using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// How a recipient row points at its person: a contact on the thread company, a relation
/// (ExternalContact, shared), or a one-off (SecureMessageRecipient only).
/// lore: From/To 1 = client contact, 2 = third party (ExternalContact), 99 = one-off (1010263).
/// </summary>
public enum SecureRecipientKind
{
    /// <summary>
    /// These values (0–2) differ from the 1, 2, 99 codes given above, so map them when converting
    /// between the two.
    /// </summary>
    [Display(Name = "Contact person")]    Contact = 0,
    [Display(Name = "External relation")] External = 1,
    [Display(Name = "One-off recipient")] OneOff = 2,
}
