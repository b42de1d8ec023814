using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>What kind of mailing a run is.</summary>
public enum MailingKind
{
    /// <summary>
    /// Service is zero, so a mailing with no kind set is a service mailing.
    /// </summary>
    [Display(Name = "Service")]    Service = 0,
    [Display(Name = "Newsletter")] Newsletter = 1,
}
