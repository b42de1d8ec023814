using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Tax;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using PdfSharp.Fonts;

namespace CustomerPortal.Pages.Admin.Customers
{
    public partial class DetailsModel : PageModel
    {
        // Resetting a login's two-factor sign-in. The setup link is shown to the administrator once.
        public async Task<IActionResult> OnPostResetTwoFactorAsync(Guid userId, [FromServices] PortalLinks links, [FromServices] TwoFactorReset reset)
        {
            if (!StaffScopes.IsAdministrator(User)) return Forbid();

            var user = await _db.Users.SingleOrDefaultAsync(u => u.Id == userId && u.UserType == UserType.Customer && _db.CustomerMemberships.Any(m => m.UserId == u.Id && m.CustomerId == Id));
            if (user == null) return NotFound();

            TempData["Message"] = _L["Two-factor sign-in reset for {0}. They get an email with a link to set up their authenticator app again. If email isn't working, send them this link yourself. It works once, for 24 hours, and is shown only now:", user.Email ?? ""].Value;
            TempData["Link"] = await reset.ResetAsync(user, path => links.Build(Request, path));
            return BackTo("tab-people");
        }

        // Deactivating or reactivating a login.
        public async Task<IActionResult> OnPostSetActiveAsync(Guid userId, bool active)
        {
            var user = await _db.Users.SingleOrDefaultAsync(u => u.Id == userId && u.UserType == UserType.Customer && _db.CustomerMemberships.Any(m => m.UserId == u.Id && m.CustomerId == Id));
            if (user == null) return NotFound();

            // A login that also works for other companies is not deactivated: only its link to this company is removed.
            if (!active)
            {
                var worksElsewhere = await _db.CustomerMemberships.AnyAsync(m => m.UserId == user.Id && m.CustomerId != Id);
                if (worksElsewhere)
                {
                    await _portalAccess.RemoveAsync(user.Id, Id, User.Identity?.Name ?? "");
                    await _users.UpdateSecurityStampAsync(user); // open sessions lose the access to this company
                    TempData["Message"] = _L["{0} no longer has access to this company. Their login stays for their other companies.", user.Email ?? ""].Value;
                    return BackTo("tab-people");
                }
            }

            user.IsActive = active;
            // The lock, not just a flag: Identity refuses the sign-in of a locked-out account.
            user.LockoutEnd = active ? null : DateTimeOffset.MaxValue;
            await _users.UpdateAsync(user);
            await _users.UpdateSecurityStampAsync(user); // an open session is logged out, not only the next sign-in
            await _audit.WriteAsync(active ? "user.reactivated" : "user.deactivated", Id, "AppUser", user.Id.ToString(), new { user.Email });
            TempData["Message"] = active ? _L["{0} reactivated.", user.Email ?? ""].Value : _L["{0} deactivated.", user.Email ?? ""].Value;
            return BackTo("tab-people");
        }
    }
}
