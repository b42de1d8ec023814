using System.Security.Claims;

using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.SelfService;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Security;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Onboarding;

public partial class OnboardingService
{
    /// <summary>
    /// The one place that decides which uploads serve the WWFT third-party check; a holding
    /// provides the register and the extract that apply to it.
    /// </summary>
    public static bool ForWwft(string key) =>
        key is "legal-form" or "holding" or "personal" or "wwft"
        || key.StartsWith("structure:", StringComparison.Ordinal)
        || key.StartsWith("doc:identity.", StringComparison.Ordinal)
        || key is "doc:kvk.extract" or "doc:kvk.shareholder-register" or "doc:kvk.ubo-extract" or "doc:kvk.partnership-agreement"
            or "doc:kvk.holding-shareholder-register" or "doc:kvk.holding-ubo-extract";

    /// <summary>The e-mail a full invitation sends, for the member to read before sending (CP-53).</summary>
    public async Task<(string Subject, string Body, string Language, bool Existing)> PreviewAsync(
        ClientOnboarding o, string name, string email, string? language, string baseUrl, CancellationToken ct = default)
    {
        var company = await db.Customers.AsNoTracking().Include(c => c.AccountManager)
            .SingleAsync(c => c.Id == o.CustomerId, ct);

        var existing = await ExistingContactAsync(company.Id, email, ct);

        // The contact's own language comes first, then the member's choice, then the company's;
        // the preview uses the same order, so it shows the language the contact would receive.
        var lang = await languages.ForAsync(ct, existing?.Language, language, company.PreferredLanguage);
        using var culture = CultureScope.Use(lang);

        var brand = (await branding.GetAsync(ct)).Settings;
        // An empty company name in the branding falls back to the localized "We", so the mail
        // never names a blank sender.
        var us = string.IsNullOrEmpty(brand.CompanyName) ? L["We"].Value : brand.CompanyName!;
        var missing = await MissingAsync(o, ct);

        var body = existing is not null
            ? OnboardingEmails.ContinueText(name, us, missing, company.AccountManager, baseUrl.TrimEnd('/') + "/Portal/Onboarding", false, L)
            : OnboardingEmails.InvitationText(name, email, us, missing, company.AccountManager,
                baseUrl.TrimEnd('/') + "/Invite/…",
                clock.GetUtcNow().AddHours(options.Value.InvitationLifetimeHours), TimeZoneInfo.Local, false, L);

        return (OnboardingEmails.Subject(brand.PortalName, false, L), body, lang, existing is not null);
    }

    private async Task<Contact?> ExistingContactAsync(Guid customerId, string email, CancellationToken ct)
    {
        // A person the member already added and later linked to a sign-in: they already
        // know this portal, so they receive the note that fits them (CP-23).
        var user = await db.Users.AsNoTracking()
            .SingleOrDefaultAsync(u => u.NormalizedEmail == email.ToUpperInvariant()
                && u.UserType == UserType.Customer, ct);

        // No sign-in, or a sign-in not linked to a person, means no existing contact, so the full
        // invitation path applies.
        if (user?.PersonId is not { } personId) return null;

        var link = await db.PersonCompanyRoles.AsNoTracking()
            .SingleOrDefaultAsync(r => r.CustomerId == customerId && r.PersonId == personId
                && r.Role == CompanyRole.Contact, ct);

        // Only a Contact role for this very company counts; a person who signs in for another
        // company still gets null here.
        return link is null ? null : new Contact(personId, email, user.DisplayName, user.Language);
    }

    /// <summary>
    /// Invites — or re-invites — the contact reaching the portal for this company.
    /// </summary>
    public async Task<OnboardingInviteResult> InviteAsync(
        ClientOnboarding o, string name, string email, string? language,
        Guid byUserId, string baseUrl, CancellationToken ct = default)
    {
        // Trimmed and stripped of control characters first, so a name of only spaces counts as
        // empty and the address is stored and compared in lower case.
        name = Clean(name) ?? "";
        email = (Clean(email) ?? "").ToLowerInvariant();
        if (name.Length == 0 || !new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(email))
            return new(L["Fill in a name and a valid email address."]);

        // Loaded with tracking, so the changes made below are saved together by the single
        // SaveChangesAsync at the end of each branch.
        var customer = await db.Customers.Include(c => c.AccountManager).SingleAsync(c => c.Id == o.CustomerId, ct);
        if (customer.Status != CustomerStatus.Active)
            return new(L["This customer is not active. Reactivate it before sending invitations."]);
        if (!o.IsActive)
            return new(L["This onboarding is closed."]);

        var now = clock.GetUtcNow();
        // Set before any branch returns, so later reminders and links reuse this base URL even
        // when the invitation takes the note path.
        o.BaseUrl = baseUrl.TrimEnd('/');
        o.ContactName = name;
        o.ContactEmail = email;

        // A contact who signs in already receives a note instead of a code they could not
        // use (CP-23).
        if (await ExistingContactAsync(customer.Id, email, ct) is { } contact)
        {
            await QueueContinueAsync(o, customer, [contact], false, ct);
            // A null invitation id keeps the previous one, since the note path creates no code.
            MarkInvited(o, now, null);

            audit.Add(Invited, customerId: customer.Id, entityType: "ClientOnboarding", entityId: o.Id.ToString(),
                data: new { email, existing = true });

            await db.SaveChangesAsync(ct);
            return new(null, Link: null);
        }

        var signIn = await db.Users.AsNoTracking()
            .SingleOrDefaultAsync(u => u.NormalizedEmail == email.ToUpperInvariant(), ct);

        if (signIn is not null)
        {
            // An address that already signs in as staff or another user type is refused rather
            // than turned into a customer contact.
            if (signIn.UserType != UserType.Customer)
                return new(L["An account with this email address already exists."]);

            // This address already signs in, but not yet for this company: it is given access here.
            var personId = o.ContactPersonId ?? signIn.PersonId ?? (await persons.CreateAsync(PersonFromName(name, email, customer.AccountManagerId), ct)).Id;
            o.ContactPersonId = personId;

            var result = await portalAccess.GrantAsync(customer.Id, personId, true, byUserId, null, baseUrl, email, language, false, ct);
            if (!result.Succeeded) return new(result.Error);

            // Checked again after granting, because the grant is what adds the Contact role that
            // makes this address an existing contact.
            var existing = await ExistingContactAsync(customer.Id, email, ct);
            if (existing is not null)
            {
                // With access granted they receive the note for a contact who signs in (CP-23).
                await QueueContinueAsync(o, customer, [existing], false, ct);
                MarkInvited(o, now, null);
                audit.Add(Invited, customerId: customer.Id, entityType: "ClientOnboarding", entityId: o.Id.ToString(), data: new { email, existing = true, sent = true });
                await db.SaveChangesAsync(ct);
                return new(null, Link: null);
            }

            // Reached when the grant succeeded yet no Contact role for this company can be found.
            return new(L["An account with this email address already exists."]);
        }

        var problem = await licenses.CheckInviteAsync(customer.Id, ct);
        if (problem is not null) return new(problem);

        // Re-sending the code keeps the person the onboarding already points at (CP-20).
        var personId2 = o.ContactPersonId;
        if (!personId2.HasValue)
        {
            // A person of this company the member had already added under this address is
            // the right one — never a second record for it.
            var connected = await proposals.ConnectedAsync(customer.Id, null, ct);
            // Matches the address without regard to case, so a person added earlier under
            // different capitals is reused.
            personId2 = connected.FirstOrDefault(c => string.Equals(c.Person.Email, email, StringComparison.OrdinalIgnoreCase))?.Person.Id;
            if (!personId2.HasValue)
            {
                var person = await persons.CreateAsync(PersonFromName(name, email, customer.AccountManagerId), ct);
                // They are a contact of this company: registered as one, so the roles page
                // shows them (CP-48).
                db.PersonCompanyRoles.Add(new PersonCompanyRole
                {
                    Id = Guid.NewGuid(), PersonId = person.Id,
                    CustomerId = customer.Id, Role = CompanyRole.Contact, CreatedAt = now,
                });
                personId2 = person.Id;
            }
            o.ContactPersonId = personId2;
        }

        // A fresh code supersedes the previous one.
        if (o.InvitationId is { } previous)
            await invitations.RevokeAsync(previous, ct);

        // The contact reads and writes in the portal, so the first thing they see — the
        // code page — should already be in their language (CP-13). The member's choice
        // decides; otherwise the customer's own language.
        var language2 = Languages.Normalize(language) ?? Languages.Normalize(customer.PreferredLanguage) ?? Languages.Current;

        // Any previous code was revoked just above, so at most one onboarding code is open for
        // this company after this step.
        var created = await invitations.CreateAsync(
            InvitationKind.Customer, customerId: customer.Id, email: email, displayName: name,
            createdBy: byUserId,
            language: language2, ct: ct, personId: personId2);

        var link = o.BaseUrl + "/Invite/" + created.Token;

        await QueueInvitationAsync(o, customer, created.Invitation, link, false, ct);

        MarkInvited(o, now, created.Invitation.Id);

        audit.Add(Invited, customerId: customer.Id, entityType: "ClientOnboarding", entityId: o.Id.ToString(),
            data: new { email, invitationId = created.Invitation.Id });

        await db.SaveChangesAsync(ct);
        return new(null, true, link);
    }

    /// <summary>
    /// Each invitation restarts the reminder schedule: the count goes back to zero and the clock
    /// runs from now. The status only moves forward from Empty and is never lowered.
    /// </summary>
    private static void MarkInvited(ClientOnboarding o, DateTimeOffset now, Guid? invitationId)
    {
        o.InvitationId = invitationId ?? o.InvitationId;
        o.InvitedAt = now;
        o.ReminderCount = 0;
        o.LastReminderAt = null;
        o.UpdatedAt = now;
        // An onboarding in progress keeps its status when it is re-invited.
        if (o.Status == OnboardingStatus.Open) o.Status = OnboardingStatus.Invited;
    }

    // ---- E-mail ----

    private async Task QueueInvitationAsync(ClientOnboarding o, Customer customer, Invitation invitation, string link, bool reminder, CancellationToken ct)
    {
        // The language the contact will read in — the one the portal will show them (CP-13).
        var lang = await languages.ForAsync(ct, invitation.Language, customer.PreferredLanguage);
        // Disposed at the end of the method, so the localized texts below, including the subject,
        // are built in the contact's language.
        using var culture = CultureScope.Use(lang);

        var brand = (await branding.GetAsync(ct)).Settings;
        var us = string.IsNullOrEmpty(brand.CompanyName) ? L["We"].Value : brand.CompanyName!;
        var missing = await MissingAsync(o, ct);

        var body = OnboardingEmails.InvitationText(invitation.DisplayName, invitation.Email, us, missing,
            customer.AccountManager, link, invitation.ExpiresAt, TimeZoneInfo.Local, reminder, L);

        // Stored protected, so no clear text rests in the database.
        var dp = protection.CreateProtector("CustomerPortal.EmailBody.v1");
        var now = clock.GetUtcNow();

        // The outbox row is only added to the context; it is written by the caller's
        // SaveChangesAsync, together with the onboarding changes.
        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(), Kind = EmailKind.Invitation, To = invitation.Email,
            Subject = OnboardingEmails.Subject(brand.PortalName, reminder, L), BodyText = dp.Protect(body), BodyProtected = true,
            Language = lang,
            RelatedCustomerId = customer.Id, RelatedInvitationId = invitation.Id,
            Status = EmailStatus.Pending, CreatedAt = now, NextAttemptAt = now,
        });
    }

    /// <summary>
    /// Continue notes are stored as plain text, unlike invitation bodies, because they carry no
    /// code.
    /// </summary>
    private async Task QueueContinueAsync(ClientOnboarding o, Customer customer, IReadOnlyList<Contact> contacts, bool reminder, CancellationToken ct)
    {
        // A link to the onboarding page of this company, for contacts who sign in (CP-23).
        var link = (o.BaseUrl ?? options.Value.PublicBaseUrl ?? "").TrimEnd('/') + $"/Portal/Onboarding?company={customer.Id}";
        var now = clock.GetUtcNow();

        foreach (var contact in contacts)
        {
            // Each contact gets their own culture scope, so one mail can differ in language from
            // the next.
            var lang = await languages.ForAsync(ct, contact.Language, customer.PreferredLanguage);
            using var culture = CultureScope.Use(lang);

            var brand = (await branding.GetAsync(ct)).Settings;
            var us = string.IsNullOrEmpty(brand.CompanyName) ? L["We"].Value : brand.CompanyName!;
            var missing = await MissingAsync(o, ct);

            db.EmailOutbox.Add(new EmailOutboxMessage
            {
                Id = Guid.NewGuid(), Kind = EmailKind.DocumentReminder, To = contact.Email,
                Subject = OnboardingEmails.Subject(brand.PortalName, reminder, L),
                BodyText = OnboardingEmails.ContinueText(contact.DisplayName, us, missing, customer.AccountManager, link, reminder, L),
                Language = lang,
                RelatedCustomerId = customer.Id,
                Status = EmailStatus.Pending, CreatedAt = now, NextAttemptAt = now,
            });
        }
    }

    // ---- Reminders ----

    /// <summary>
    /// Remind the clients who still owe documents for their onboarding.
    /// </summary>
    public async Task<int> RemindAsync(CancellationToken ct = default)
    {
        var count = 0;

        // Only customer ids are read up front; each onboarding is then loaded with tracking so its
        // reminder fields can be updated.
        var onboardings = await db.Onboardings.AsNoTracking()
            .Where(o => o.Status == OnboardingStatus.Invited || o.Status == OnboardingStatus.InProgress)
            .Select(o => o.CustomerId).ToListAsync(ct);

        var interval = TimeSpan.FromDays(await ReminderDaysAsync(ct));
        var cutoff = clock.GetUtcNow() - interval;
        foreach (var customerId in onboardings)
        {
            var o = await db.Onboardings.SingleAsync(c => c.CustomerId == customerId && (c.Status == OnboardingStatus.Invited || c.Status == OnboardingStatus.InProgress), ct);
            // Before any reminder, the interval runs from the invitation; after that, from the
            // last reminder. For example, with a 3-day interval, an invitation sent 4 days ago and
            // no reminder is due. After MaxReminders reminders the onboarding is left alone.
            var last = o.ReminderCount == 0 ? o.InvitedAt : o.LastReminderAt;
            if (last is null || last > cutoff || o.ReminderCount >= MaxReminders) continue;

            // Saves any pending changes before this customer's queries and invitation calls.
            await db.SaveChangesAsync(ct);

            var customer = await db.Customers.AsNoTracking().Include(c => c.AccountManager)
                .SingleAsync(c => c.Id == customerId, ct);

            var sent = o.InvitationId is { } invitationId
                ? await db.Invitations.AsNoTracking().SingleOrDefaultAsync(i => i.Id == invitationId, ct)
                : null;

            // Everyone who may be working on it: the company's contacts who sign in, else the
            // invited contact (CP-23).
            var contacts = await db.ContactUsers(customerId, Today()).AsNoTracking()
                .Where(u => u.IsActive && u.Email != null)
                .Select(u => new Contact(u.Id, u.Email!, u.DisplayName, u.Language ?? ""))
                .ToListAsync(ct);
            var signedIn = contacts.Count > 0;
            if (!signedIn && sent is not null)
                contacts.Add(new Contact(sent.PersonId ?? Guid.Empty, sent.Email, sent.DisplayName, sent.Language ?? ""));

            // A customer without a contact gets no reminder, and its count and time stay
            // unchanged, so it is checked again on the next run.
            if (contacts.Count == 0) continue;

            // An invitation not yet taken up is replaced by a fresh one, so the mail carries a
            // link that still works; the previous code is revoked.
            if (sent is not null && sent.RedeemedAt is null)
            {
                await invitations.RevokeAsync(sent.Id, ct);
                var created = await invitations.CreateAsync(InvitationKind.Customer, customerId, sent.Email,
                    sent.DisplayName, Guid.Empty, language: sent.Language, ct: ct, personId: sent.PersonId ?? o.ContactPersonId);
                o.InvitationId = created.Invitation.Id;
                var link = (o.BaseUrl ?? options.Value.PublicBaseUrl ?? "").TrimEnd('/') + $"/Invite/{created.Token}";
                await QueueInvitationAsync(o, customer, created.Invitation, link, true, ct);
            }
            if (signedIn)
                await QueueContinueAsync(o, customer, contacts, true, ct);

            o.ReminderCount++;
            o.LastReminderAt = clock.GetUtcNow();
            o.UpdatedAt = clock.GetUtcNow();
            count++;
        }

        // One save for all reminders; if a later customer throws, the reminders queued for earlier
        // customers are not saved either.
        if (count > 0) await db.SaveChangesAsync(ct);
        return count;
    }

    private static string YesNo(bool value) => value ? "Yes" : "No";

    /// <summary>
    /// Null and whitespace-padded values compare equal after trimming, and the comparison ignores
    /// case.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    internal static List<CompanyRole> Roles(IEnumerable<string> names) =>
        names.Select(n => Enum.TryParse<CompanyRole>(n, out var r) ? (CompanyRole?)r : null).OfType<CompanyRole>().ToList();

    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : new string(value.Trim().Where(c => !char.IsControl(c)).ToArray());

    private sealed record Contact(Guid Id, string Email, string DisplayName, string Language);
}
