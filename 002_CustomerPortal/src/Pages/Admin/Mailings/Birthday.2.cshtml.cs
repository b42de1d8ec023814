using CustomerPortal.Services.Documents;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Mailings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.Mailings;

/// <summary>
/// The birthday mail (v1.7.2). One template for the whole portal; an owner approves it before
/// it leaves, and the same approval switches it on. Off for one company is the only per-company
/// setting. Administrator.
/// </summary>
[Authorize(Policy = AuthorizationPolicies.Administrator)]
[RequirePlan(RestrictedAction.Mailing, "_RestrictedNotice")]
public partial class BirthdayModel(
    IBirthdayStore store,
    BirthdayTextStore texts,
    BirthdayService birthday,
    IMicrosoft365TenantStore tenants,
    ICustomerService customers,
    PortalMailbox mailbox,
    DocumentNumbering documents) : PageModel
{
    [BindProperty] public BirthdayTextsInput Input { get; set; } = new();

    /// <summary>On and approved. Until then nothing is sent.</summary>
    public bool IsOn { get; private set; }

    /// <summary>Only an owner switches the birthday mail on or off, and approves its text.</summary>
    public bool IsOwner { get; private set; }

    /// <summary>Contacts with a birthday today.</summary>
    public int Today { get; private set; }

    /// <summary>Contacts with a birthday in the coming 30 days.</summary>
    public int Upcoming { get; private set; }

    /// <summary>One sample email for one of today's birthdays, to preview the saved text.</summary>
    public MailingRunner.ComposedEmail? PreviewEmail { get; private set; }

    /// <summary>The sample is an example, because nobody has a birthday today.</summary>
    public bool PreviewIsExample { get; private set; }

    /// <summary>The sanitised preview, in a frame of its own.</summary>
    public string? PreviewHtml { get; private set; }

    /// <summary>The companies with the birthday mail off.</summary>
    public IReadOnlyList<(Guid Id, string Name)> SwitchedOff { get; private set; } = [];

    /// <summary>Birthday emails kept going from the office mailbox, and why (v1.8.4).</summary>
    public IReadOnlyList<BirthdayMail.SenderProblem> SenderProblems { get; private set; } = [];

    /// <summary>A shell command to allow sending from those mailboxes, or null (v1.8.4).</summary>
    public string? AllowCommand { get; private set; }

    public async Task OnGetAsync()
    {
        ViewData["Title"] = L["Birthday"].Value;
        IsOwner = User.IsInRole(AccessRoles.Owner);
        var settings = await store.GetAsync();
        // The store returns settings only while the mail is on and approved, so whether a row
        // exists is the on/off state.
        IsOn = settings is not null;
        SenderProblems = settings?.SenderProblems ?? [];
        // The property pattern also checks settings for null, so there is only a command when at
        // least one mailbox was listed.
        AllowCommand = settings is { SenderProblems.Count: > 0 }
            ? BirthdayMail.AllowCommand(settings.SenderProblems.Select(p => p.Mailbox))
            : null;
        Input = new BirthdayTextsInput
        {
            SubjectNl = settings?.SubjectNl ?? BirthdayMail.DefaultSubjectNl,
            BodyNl = settings?.BodyNl ?? BirthdayMail.DefaultBodyNl,
            SubjectEn = settings?.SubjectEn ?? BirthdayMail.DefaultSubjectEn,
            BodyEn = settings?.BodyEn ?? BirthdayMail.DefaultBodyEn,
        };

        // One date for both counts, so today's count and the 30-day count start from the same day.
        var today = BirthdayMail.Today(DateTime.UtcNow);
        Today = await customers.BirthdayCountAsync(today);
        Upcoming = await customers.UpcomingBirthdayCountAsync(today);

        // Real names and example addresses, because it is about a real birthday.
        PreviewEmail = await BirthdayMail.SampleTodayAsync(
            customers, ToFields(Input), DateTime.UtcNow, HttpContext.RequestAborted);
        // LookedUp false means nobody has a birthday today and example values were filled in. With
        // no sample at all, this stays false.
        PreviewIsExample = PreviewEmail?.LookedUp is false;
        // The sanitised HTML goes into the iframe's srcdoc, never straight into the page.
        PreviewHtml = PreviewEmail is null
            ? null
            : MailingSanitizer.Sample(MailingTemplates.Layout(PreviewEmail));

        // Only companies in the customer list can show up, each with the name that list gives it.
        var off = await store.ListOffCustomersAsync(
            await customers.ListAsync(null), HttpContext.RequestAborted);
        SwitchedOff = off.Select(c => (c.Id, c.Name)).ToList();
    }

    public async Task<IActionResult> OnPostSaveAsync(CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
        {
            // OnGetAsync rebuilds everything the view reads (counts, preview, off list), so the
            // page can be shown again with the ModelState errors next to the fields.
            await OnGetAsync();
            return Page();
        }
        var userId = UserId();
        // Without a readable user id nothing can be stored under a name, so the request is
        // refused.
        if (userId is null)
        {
            return new ForbidResult();
        }

        await texts.SaveAsync(ToFields(Input), userId.Value, cancellationToken);
        // Changed text switches the mail off; it starts again on its next approval (v1.7.6).
        await store.SaveAsync(isOn: false, userId.Value, documents.Zone, cancellationToken);
        TempData["Alert"] = L["The text is saved and switched off. Approve it to switch it on."].Value;
        // Redirect after the post, so reloading the page does not send the form again.
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostApproveAsync(CancellationToken cancellationToken)
    {
        var userId = UserId();
        // The view hides the approve button from non-owners, but a post can still arrive, so the
        // role is checked here again.
        if (userId is null || !User.IsInRole(AccessRoles.Owner))
        {
            return new ForbidResult();
        }

        // The posted text is saved first, so the approval covers exactly the text on screen and
        // not an older saved one.
        await texts.SaveAsync(ToFields(Input), userId.Value, cancellationToken);
        // Approving is deciding what is sent now: the mail switches on and remembers when.
        await store.SaveAsync(isOn: true, userId.Value, documents.Zone, cancellationToken);
        TempData["Alert"] = L["The text is saved and the birthday mail is switched on."].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// Send a test of the saved text to the signed-in owner. Owner only.
    /// </summary>
    public async Task<IActionResult> OnPostTestAsync(CancellationToken cancellationToken)
    {
        if (!User.IsInRole(AccessRoles.Owner))
        {
            return new ForbidResult();
        }
        var userId = UserId();
        if (userId is null)
        {
            return new ForbidResult();
        }
        // UserManager is resolved per request here instead of being a constructor dependency.
        var user = await HttpContext.RequestServices
            .GetRequiredService<UserManager<AppUser>>()
            .FindByIdAsync(userId.Value.ToString());
        // Without an address the owner gets a message instead of an exception.
        if (user is null || string.IsNullOrWhiteSpace(user.Email))
        {
            TempData["Error"] = L["Your account has no email address, so there is nowhere to send the test to."].Value;
            return RedirectToPage();
        }

        // The test uses the saved text, not the posted form, so unsaved edits are not in it.
        var fields = await texts.GetAsync(cancellationToken);

        // The logged-in owner gets their own wish: language, name, mailbox. The body still
        // explains the mail, because the recipient may never have heard of this from before.
        var email = BirthdayMail.FillTest(fields, user.DisplayName, user.Language, user.Email);
        var layout = MailingTemplates.Layout(new MailingRunner.ComposedEmail
        {
            Subject = "[" + L["Test"].Value + "] " + email.Subject,
            Body = email.Body,
            Language = email.Language,
        });
        await HttpContext.RequestServices
            .GetRequiredService<TenantMailSender>()
            .SendAsync(new MailMessage
            {
                To = [user.Email],
                Subject = email.Subject,
                HtmlBody = layout,
                ReplyTo = user.Email,   // the test goes from the portal account, not the advisor
                FromEmail = MailingRunner.PortalAccount,
                FromName = mailbox.Name,
            }, cancellationToken);
        TempData["Alert"] = L["A test was sent to {0}.", user.Email].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// Take in a picture added in the text editor, as on the mailing and statement pages.
    /// </summary>
    public async Task<IActionResult> OnPostUploadImageAsync(IFormFile? file, CancellationToken cancellationToken)
        => await HandleUploadImageAsync(file, cancellationToken);

    /// <summary>
    /// Switch the birthday mail off for one company. Owner only. The global switch is the
    /// approval, which is why this one needs none.
    /// </summary>
    public async Task<IActionResult> OnPostCustomerOffAsync(Guid customerId, CancellationToken cancellationToken)
    {
        if (!User.IsInRole(AccessRoles.Owner))
        {
            return new ForbidResult();
        }
        var userId = UserId();
        if (userId is null)
        {
            return new ForbidResult();
        }
        // Switching a company off needs no global check: it only narrows who gets the mail.
        await store.SetCustomerOnAsync(customerId, false, userId.Value, cancellationToken);
        TempData["Alert"] = L["The birthday mail is switched off for that company."].Value;
        return RedirectToPage();
    }

    /// <summary>
    /// Switch the birthday mail on for a company. Owner only, and the global switch must be
    /// on and approved, or there is nothing for it to do.
    /// </summary>
    public async Task<IActionResult> OnPostCustomerOnAsync(Guid customerId, CancellationToken cancellationToken)
    {
        if (!User.IsInRole(AccessRoles.Owner))
        {
            return new ForbidResult();
        }
        var userId = UserId();
        if (userId is null)
        {
            return new ForbidResult();
        }
        // Switching a company on while the global mail is off would change nothing, so that is
        // refused.
        if (await store.GetAsync(cancellationToken) is null)
        {
            TempData["Error"] = L["Switch the birthday mail on first, by approving its text."].Value;
            return RedirectToPage();
        }
        await store.SetCustomerOnAsync(customerId, true, userId.Value, cancellationToken);
        TempData["Alert"] = L["The birthday mail is switched on for that company."].Value;
        return RedirectToPage();
    }

}
