using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Mailings;

/// <summary>
/// Who views the mailings: someone who sees all of them, or an account
/// manager.
/// </summary>
public record MailingViewer(Guid UserId, bool SeesAll, Guid? AccountManagerId)
{
    /// <summary>
    /// An account manager id is enough to create, even for someone who does not see all mailings.
    /// </summary>
    public bool CanCreate => SeesAll || AccountManagerId != null;
}
