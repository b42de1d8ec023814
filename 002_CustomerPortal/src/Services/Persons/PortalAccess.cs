using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text;

using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Une personne reçoit l'accès au portail d'une entreprise de son dossier : elle y devient
/// bénéficiaire (elle ne voit que sa propre part), ou contact (elle voit les documents et
/// demandes de l'entreprise). Localisé comme ses invitations.
/// </summary>
public class PortalAccess(AppDbContext db, AuditLog audit, PersonAccounts accounts,
    StakeholderIds stakeholders, Notifier notifier, BrandingCache branding, LanguageSettings languages,
    TimeProvider clock, IStringLocalizer<SharedResource> L)
{
    /// <summary>Cet événement marque une invitation à l'adresse d'une personne, jamais sa saisie.</summary>
    public const string GrantAuditEvent = "access.invited";

    /// <summary>
    /// The date is taken in UTC, so near midnight it can differ from the office's local date.
    /// </summary>
    private DateOnly Today() => DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);

    /// <summary>
    /// Les personnes à qui on peut donner l'accès d'une entreprise : les gérants, associés et
    /// contacts en exercice de son dossier, avec le login qu'on leur connaît (par leur fiche ou
    /// par leur courriel) et leurs invitations en cours.
    /// </summary>
    public async Task<List<AccessCandidate>> CandidatesAsync(Guid customerId, CancellationToken ct = default)
    {
        // Lu chaque fois : la date du jour comme le statut changent sans que rien ne soit enregistré.
        var today = Today();

        var roles = await db.PersonCompanyRoles.AsNoTracking().Include(r => r.Person)
            .Where(r => r.CustomerId == customerId).ToListAsync(ct);

        // Un rôle terminé ou qui commence plus tard n'ouvre pas l'accès, même sur une personne
        // vivante : ce serait l'accès aux données d'un tiers que le dossier a quitté.
        roles = [.. roles.Where(r => Ownership.IsCurrent(r.EndDate, today) && r.Person.DateOfDeath is null)];

        var persons = roles.Select(r => r.Person).DistinctBy(p => p.Id).ToList();
        var ids = persons.Select(p => p.Id).ToList();
        // Addresses are trimmed and upper-cased invariantly to compare with Identity's
        // NormalizedEmail. Blank addresses are dropped so they never match a login with no email.
        var emails = persons
            .Where(p => !string.IsNullOrWhiteSpace(p.Email)).Select(p => p.Email.Trim().ToUpperInvariant())
            .Distinct().ToList();

        var logins = await db.Users.AsNoTracking()
            .Where(u => u.UserType == UserType.Customer && u.IsActive
                && ((u.PersonId != null && ids.Contains(u.PersonId.Value))
                    || (u.PersonId == null && u.NormalizedEmail != null && emails.Contains(u.NormalizedEmail))))
            .Select(u => new { u.Id, u.PersonId, u.NormalizedEmail, u.Email,
                Here = db.CustomerMemberships.Any(m => m.UserId == u.Id && m.CustomerId == customerId) })
            .ToListAsync(ct);

        var now = clock.GetUtcNow();
        // Only invitations still usable now count: not redeemed, not revoked and not expired. An
        // invitation that expires exactly now is treated as gone.
        var open = await db.Invitations.AsNoTracking()
            .Where(i => i.Kind == InvitationKind.Customer && i.CustomerId == customerId
                && i.RedeemedAt == null && i.RevokedAt == null && i.ExpiresAt > now)
            .Select(i => new { i.PersonId, i.Email }).ToListAsync(ct);

        return [.. persons.Select(p =>
        {
            var email = string.IsNullOrWhiteSpace(p.Email) ? null : p.Email.Trim().ToUpperInvariant();
            // A login linked to the person wins over one found only by address. Address matching
            // only looks at logins with no person yet, so one person's address never lends them
            // another person's login.
            var login = logins.FirstOrDefault(u => u.PersonId == p.Id) ?? logins.FirstOrDefault(u => u.PersonId is null && u.NormalizedEmail == email);
            var personRoles = roles.Where(r => r.PersonId == p.Id).Select(r => r.Role).Distinct().Order().ToList();

            return new AccessCandidate(p, personRoles, CompanyAccessRoles.Any(personRoles),
                login?.Email, login?.Here ?? false,
                open.Any(i => i.PersonId == p.Id || (email is not null && i.Email.ToUpper() == email)));
        }).OrderBy(c => c.Person.LastName, StringComparer.CurrentCultureIgnoreCase).ThenBy(c => c.Person.FirstName, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Donne l'accès. S'il a déjà un login de particulier, l'entreprise s'ajoute à ce login ;
    /// sinon une invitation à ce nom part au courriel de la personne. Le courriel à employer
    /// peut se déclarer au moment de la demande, à défaut celui de la fiche sert.
    /// </summary>
    public async Task<GrantResult> GrantAsync(Guid customerId, Guid personId, bool contact,
        Guid byUserId, string byName, string baseUrl, string? email = null, string? language = null,
        bool sendEmail = true, CancellationToken ct = default)
    {
        baseUrl = baseUrl.TrimEnd('/');

        var customer = await db.Customers.AsNoTracking().Include(c => c.AccountManager)
            .SingleOrDefaultAsync(c => c.Id == customerId, ct);
        var person = await db.Persons.SingleOrDefaultAsync(p => p.Id == personId, ct);
        if (customer is null || person is null)
        {
            return Fail(L["This person is not linked to this company."]);
        }

        if (customer.Status != CustomerStatus.Active)
        {
            return Fail(L["This customer is not active. Reactivate it before sending invitations."]);
        }

        if (person.DateOfDeath is not null)
        {
            return Fail(L["{0} has died and is not invited.", person.DisplayName]);
        }

        // An address given with the request wins over the one on file. Whitespace-only input falls
        // back to the file address.
        var address = string.IsNullOrWhiteSpace(email) ? person.Email?.Trim() : email.Trim();
        if (string.IsNullOrEmpty(address))
        {
            return Fail(L["Enter {0}'s email address.", person.DisplayName]);
        }

        // 320 is the upper length allowed for an address, checked before the attribute's format
        // test.
        if (address.Length > 320 || !new EmailAddressAttribute().IsValid(address))
        {
            return Fail(L["\"{0}\" is not a valid email address.", address]);
        }

        var now = clock.GetUtcNow();

        // Un contact reçoit aussi le rôle de contact sur le dossier, pour que l'accès qu'on lui
        // ouvre et sa fiche disent la même chose.
        if (contact && await MembershipStore.EnsureContactRoleAsync(db, audit, person.Id, customerId, byName, now, ct))
        {
            await db.SaveChangesAsync(ct);
        }

        var normalized = address.ToUpperInvariant();

        // Un login existant de la personne (actif d'abord, puis le plus ancien), sinon un login
        // à la même adresse : l'entreprise y est rattachée.
        var login = await db.Users.Where(u => u.PersonId == person.Id && u.UserType == UserType.Customer)
                    .OrderByDescending(u => u.IsActive)
                    .ThenBy(u => u.CreatedAt).FirstOrDefaultAsync(ct)
                ?? await db.Users.FirstOrDefaultAsync(u => u.NormalizedEmail == normalized, ct);
        if (login is not null)
        {
            if (login.UserType != UserType.Customer)
            {
                return Fail(L["{0}: this email address belongs to a staff account.", person.DisplayName]);
            }

            // A login already tied to another person is never taken over, even when the address
            // matches, so one person's portal never opens on someone else's data.
            if (login.PersonId is { } holds && holds != person.Id)
            {
                return Fail(L["{0}: this email address is used by the login of someone else.", person.DisplayName]);
            }

            if (!login.IsActive)
            {
                return Fail(L["{0} has a login that is switched off. Switch it on again first.", person.DisplayName]);
            }

            // A login found only by address gets linked to the person here. From then on it is
            // found by its PersonId, both here and when listing candidates.
            if (login.PersonId is null)
            {
                login.PersonId = person.Id;
                audit.Add("person.linked_to_account", customerId, "Person", person.Id.ToString(),
                    new { person.DisplayName, login.Email, Via = "same email, portal access" });
            }

            // This still saves when the company was already attached, so the person link and audit
            // entry made just above are kept even though nothing else changes.
            if (!await MembershipStore.EnsureAsync(db, audit, login.Id, customerId, false, byName, now, ct))
            {
                await db.SaveChangesAsync(ct);
                return new GrantResult(GrantOutcome.AlreadyHasAccess);
            }

            if (sendEmail)
            {
                await QueueAccessMailAsync(login, person, customer, contact, baseUrl, ct);
            }
            await notifier.QueueAsync(customer, customer.AccountManagerId, "portal access added",
                [person.DisplayName + " <" + login.Email + ">"], ct);

            await db.SaveChangesAsync(ct);
            return new GrantResult(GrantOutcome.AccessAdded);
        }

        // Une invitation en cours à ce nom : elle y conduira, à l'endroit où la personne la
        // déclare comme la sienne.
        var pending = await db.Invitations
            .Where(i => i.Kind == InvitationKind.Customer && i.RedeemedAt == null
                && i.RevokedAt == null && i.ExpiresAt > now
                && (i.PersonId == person.Id || i.Email.ToUpper() == normalized))
            .OrderByDescending(i => i.ExpiresAt).ToListAsync(ct);
        if (pending.Count > 0)
        {
            // Another open invitation to the same person or address is reused rather than a second
            // one being sent. A row for this company is added only when none covers it yet. An
            // existing row for this company that is stakeholder-only does not cover a contact
            // grant, but any row for this company covers a stakeholder grant.
            if (!pending.Any(i => i.CustomerId == customerId && (!contact || !i.StakeholderOnly)))
            {
                // The newest open invitation (ordered by ExpiresAt, descending) supplies the
                // address, name, language and expiry, so the new row ends together with it. Its
                // own token hash is never handed out. The person redeems the invitation they
                // already hold.
                var source = pending[0];
                db.Invitations.Add(new Invitation
                {
                    Id = Guid.NewGuid(),
                    Kind = InvitationKind.Customer,
                    CustomerId = customerId,
                    Email = source.Email,
                    DisplayName = source.DisplayName,
                    Language = source.Language,
                    PersonId = person.Id,
                    StakeholderOnly = !contact,
                    TokenHash = InvitationService.HashToken(InvitationService.NewToken()),
                    CreatedByUserId = byUserId,
                    CreatedAt = now,
                    ExpiresAt = source.ExpiresAt,
                });
                audit.Add(GrantAuditEvent, customerId, "Person", person.Id.ToString(),
                    new { person.DisplayName, source.Email, contact, Via = "added to the open invitation" },
                    byUserId, byName);
                await db.SaveChangesAsync(ct);
            }

            return new GrantResult(GrantOutcome.AlreadyInvited);
        }

        // Contact : la voie de l'équipe, qui connaît déjà les invités, leur compte et les
        // reprises. Bénéficiaire : la voie des bénéficiaires tant que la sienne n'est pas
        // terminée, sinon une invitation personnelle.
        if (contact)
        {
            var invite = await accounts.InviteAsync(customerId, person.Id, address, language, sendEmail,
                byUserId, token => $"{baseUrl}/Invite/{token}", ct, false);

            return await InvitedAsync(invite.Error, invite.Link, customerId, person, address, contact,
                byUserId, byName, ct);
        }

        // Someone still listed as an unfinished stakeholder goes through the stakeholder flow.
        // Someone finished, or not listed, gets a personal invitation instead.
        var listed = await stakeholders.SummaryAsync(customerId, ct);
        var row = listed.Rows.FirstOrDefault(r => r.Person.Id == person.Id);
        // A null row, meaning the person is not listed, falls through to the personal invitation.
        if (row is { Done: false })
        {
            var invite = await stakeholders.InviteAsync(customerId,
                new Dictionary<Guid, string?> { [person.Id] = address }, byUserId, byName, baseUrl, ct);

            return await InvitedAsync(invite.Errors.FirstOrDefault(), null, customerId,
                person, address, contact, byUserId, byName, ct);
        }

        var personal = await accounts.InviteAsync(customerId, person.Id, address, language, sendEmail,
            byUserId, token => $"{baseUrl}/Invite/{token}", ct, true);

        return await InvitedAsync(personal.Error, personal.Link, customerId, person, address,
            contact, byUserId, byName, ct);
    }

    /// <summary>
    /// Enregistre l'audit d'une personne à qui sa voie vient d'en expédier une, et mappe son
    /// résultat sur la page. Partagé pour les trois voies d'invitation.
    /// </summary>
    private async Task<GrantResult> InvitedAsync(string? error, string? link, Guid customerId,
        Person person, string address, bool contact, Guid byUserId, string byName, CancellationToken ct)
    {
        // A failure from a flow is shown as it came and is not audited. Only successful
        // invitations are logged.
        if (error is not null)
        {
            return Fail(error);
        }

        audit.Add(GrantAuditEvent, customerId, "Person", person.Id.ToString(),
            new { person.DisplayName, Email = address, contact }, byUserId, byName);
        await db.SaveChangesAsync(ct);
        return new GrantResult(GrantOutcome.Invited, Link: link);
    }

    private static GrantResult Fail(string error) => new(GrantOutcome.Failed, error);

    /// <summary>
    /// Ajoute l'entreprise à un login de particulier existant et actif, et l'en prévient
    /// par courriel.
    /// </summary>
    public async Task<GrantResult> AddLoginAsync(Guid userId, Guid customerId,
        string byName, string baseUrl, CancellationToken ct = default)
    {
        var customer = await db.Customers.AsNoTracking().Include(c => c.AccountManager)
            .SingleOrDefaultAsync(c => c.Id == customerId, ct);
        // A login missing or not of customer type gets the same message as an inactive customer.
        var login = await db.Users.SingleOrDefaultAsync(u => u.Id == userId && u.UserType == UserType.Customer, ct);
        if (customer is null || customer.Status != CustomerStatus.Active || login is null)
        {
            return Fail(L["This customer is not active. Reactivate it before sending invitations."]);
        }

        if (!login.IsActive)
        {
            return Fail(L["{0} has a login that is switched off. Switch it on again first.", login.Email ?? ""]);
        }

        if (!await MembershipStore.EnsureAsync(db, audit, login.Id, customerId, true, byName, clock.GetUtcNow(), ct))
        {
            return new GrantResult(GrantOutcome.AlreadyHasAccess);
        }

        // A Person built only from the login supplies the greeting name and a language fallback.
        // It is never added to the context.
        await QueueAccessMailAsync(login, new Person { DisplayName = login.DisplayName, PreferredLanguage = login.Language },
            customer, true, baseUrl.TrimEnd('/'), ct);

        await db.SaveChangesAsync(ct);
        return new GrantResult(GrantOutcome.AccessAdded);
    }

    /// <summary>
    /// Met en file le courriel qui prévient, dans sa langue, la personne dont le login existant
    /// donne désormais aussi accès à l'entreprise.
    /// </summary>
    private async Task QueueAccessMailAsync(AppUser login, Person person, Customer customer,
        bool contact, string baseUrl, CancellationToken ct)
    {
        // The login's language comes first, then the person's, then the customer's. The culture
        // scope stays in place until the method returns, so every L[...] below is in that
        // language.
        var lang = await languages.ForAsync(ct, login.Language, person.PreferredLanguage, customer.PreferredLanguage);
        using var scope = CultureScope.Use(lang);
        var brand = (await branding.GetAsync(ct)).Settings;
        // An empty brand name falls back to the localized "Our office".
        var us = string.IsNullOrEmpty(brand.CompanyName) ? L["Our office"].Value : brand.CompanyName;
        var link = contact
            ? $"{baseUrl}/Portal/Index?company={customer.Id}"
            : baseUrl + "/Portal/MyId";
        var now = clock.GetUtcNow();
        // The mail is only added to the outbox. The caller's SaveChanges writes it together with
        // the membership, so either both are stored or neither is.
        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(),
            Kind = EmailKind.Invitation,
            To = login.Email!,
            Subject = AccessSubject(brand.PortalName, customer.DisplayName, L),
            BodyText = AccessText(person.DisplayName, us, customer.DisplayName, contact, customer.AccountManager, link, L),
            Language = lang,
            RelatedCustomerId = customer.Id,
            Status = EmailStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now,
        });
    }

    public static string AccessSubject(string portalName, string company, IStringLocalizer L)
        => L["{0}: you now also have access to {1}", Plain(portalName), Plain(company)];

    public static string AccessText(string name, string us, string company, bool contact,
        AccountManager? manager, string link, IStringLocalizer L)
    {
        var body = new StringBuilder()
            .Append(L["Hello {0},", Plain(name)]).Append("\n\n")
            .Append(L["You now also have access to {0} in our portal, with the login you already have. You do not need a new account.", Plain(company)]).Append("\n\n")
            .Append(contact
                ? L["As contact person you see the company's documents and requests. At the top of the portal you choose the company, for example \"Company: {0}\".", Plain(company)]
                : L["You see your own part: your details, your ID document and your own documents. Nobody else of the company sees those."]).Append("\n\n")
            .Append(BrandedEmail.Button(L["Go to the portal"], link)).Append("\n\n");
        // The advisor line appears only for an active account manager. Otherwise the mail names no
        // one.
        if (manager is { IsActive: true })
        {
            body.Append(L["Questions? Reply to this email or contact your advisor, {0} ({1}).",
                Plain(manager.DisplayName), Plain(manager.Email)]).Append("\n\n");
        }

        return body.Append(L["{0} will never ask for your password or sign-in code by email or phone.", Plain(us)]).Append("\n\n")
            .Append(L["Button not working? Copy this address into your browser:"]).Append('\n').Append(link)
            .ToString();
    }

    /// <summary>
    /// Control characters such as CR and LF are removed from names and addresses, so they cannot
    /// break subject or body lines. A null value becomes "".
    /// </summary>
    private static string Plain(string value) => new((value ?? "").Where(c => !char.IsControl(c)).ToArray());

    /// <summary>
    /// Retire l'accès : l'adhésion part, et si c'était le dernier, le compte est désactivé
    /// pour qu'il ne reste ni porte ouverte ni menu vide.
    /// </summary>
    public async Task<bool> RemoveAsync(Guid userId, Guid customerId, string byName, CancellationToken ct = default)
    {
        var membership = await db.CustomerMemberships.Include(m => m.User)
            .SingleOrDefaultAsync(m => m.UserId == userId && m.CustomerId == customerId, ct);
        if (membership is null)
        {
            return false;
        }

        var user = membership.User;
        db.CustomerMemberships.Remove(membership);

        // The membership removed above is still in the database until SaveChanges, so it is
        // excluded by CustomerId instead of being relied on as gone.
        var remaining = await db.CustomerMemberships.Where(m => m.UserId == userId && m.CustomerId != customerId)
            .OrderBy(m => m.CreatedAt).Select(m => m.CustomerId).ToListAsync(ct);
        // If the removed company was the login's current company, the login moves to its oldest
        // remaining membership. Otherwise the login keeps its current company.
        if (user.CustomerId == customerId && remaining.Count > 0)
        {
            user.CustomerId = remaining[0];
        }

        // With no company left, the login is switched off and locked out with no end. Changing the
        // security stamp makes Identity reject sessions and cookies that were already issued.
        if (remaining.Count == 0)
        {
            user.IsActive = false;
            user.LockoutEnd = DateTimeOffset.MaxValue;
            user.SecurityStamp = Guid.NewGuid().ToString();
        }

        audit.Add("access.removed", customerId, "AppUser", userId.ToString(),
            new { user.Email, Disabled = remaining.Count == 0 }, null, byName);
        await db.SaveChangesAsync(ct);
        return true;
    }
}
