/*
 * Maintains a single birthday mailing, identified by a fixed system key, and decides each day
 * which customer contacts receive it. EnsureAsync creates the mailing as a draft if it is missing.
 * ApproveAsync schedules it daily at SendTime. SwitchOff moves it back to draft, and
 * SetCustomerAsync turns it off or on for a single customer through an opt-out row. FindAsync
 * builds today's recipients and lists everyone left out, with a reason. SenderProblemsAsync and
 * AllowCommand report mailboxes that birthday mail could not be sent from and build the PowerShell
 * that grants them, while UpcomingAsync counts upcoming birthdays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CustomerPortal.Data;
using CustomerPortal.Services.Localization;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Mailings;

// De verjaardagsmail. Hij staat uit tot de eigenaar hem goedkeurt.
public class BirthdayMail
{
    // De tijd van verzending.
    public static readonly TimeOnly SendTime = new(8, 0);

    /// <summary>
    /// System key that identifies the one birthday mailing; both IsBirthday and EnsureAsync match
    /// on it.
    /// </summary>
    public const string Key = "birthday";
    /// <summary>
    /// Reason code that FindAsync puts on a MailingUnreached row when the person's customer has
    /// opted out of birthday mail.
    /// </summary>
    public const string CustomerOff = "birthday_customer_off";
    /// <summary>
    /// Reason code that FindAsync uses when a BirthdayMailsSent row already exists for the person
    /// in this calendar year.
    /// </summary>
    public const string AlreadySent = "birthday_already_sent";
    private readonly AppDbContext db;
    private readonly LanguageSettings languages;
    private readonly AuditLog audit;
    private readonly TimeProvider clock;

    public BirthdayMail(AppDbContext db, LanguageSettings languages, AuditLog audit, TimeProvider clock)
    {
        this.db = db;
        this.languages = languages;
        this.audit = audit;
        this.clock = clock;
    }

    public static bool IsBirthday(Mailing mailing) => mailing.SystemKey == Key;

    // De verjaardag om die naam heen; 29 februari valt in een gewoon jaar op 28 februari,
    // zodat iemand die maar om de vier jaar jarig is niet vergeten wordt.
    public static bool IsBirthdayOn(DateOnly born, DateOnly today)
    {
        // For someone born 29 Feb, today 28 Feb 2023 returns true because 2023 is not a leap year.
        // In 2024 the check falls through and only 29 Feb matches, so the day is never counted
        // twice in one year.
        if (born.Month == 2 && born.Day == 29 && !DateTime.IsLeapYear(today.Year))
            return today.Month == 2 && today.Day == 28;

        return born.Month == today.Month && born.Day == today.Day;
    }

    // De mailing bestaat vanzelf, zodat hij er altijd is om te controleren.
    public async Task<Mailing> EnsureAsync(CancellationToken ct = default)
    {
        // SingleOrDefaultAsync throws if more than one mailing carries the key. Variants are
        // loaded so the caller gets the text along with the mailing.
        var mailing = await db.Mailings.Include(m => m.Variants)
            .SingleOrDefaultAsync(m => m.SystemKey == Key, ct);
        if (mailing is not null)
            return mailing;

        var now = clock.GetUtcNow();
        // The mailing starts as a draft, so it has no NextRunAt and sends nothing until
        // ApproveAsync runs. The {{...}} placeholders differ by language: Dutch names for the Nl
        // fields and English names for the En fields.
        mailing = new Mailing
        {
            Id = Guid.NewGuid(),
            Name = "Birthday",
            SystemKey = Key,
            Kind = MailingKind.Newsletter,
            Status = MailingStatus.Draft,
            ToContacts = true,
            Repeat = MailingRepeat.Daily,
            TimeOfDay = SendTime,
            CreatedAt = now,
            UpdatedAt = now,
            Variants = [
                new MailingVariant {
                    Id = Guid.NewGuid(),
                    Key = "general",
                    IsHtml = true,
                    SubjectNl = "Gefeliciteerd, {{Voornaam}}!",
                    BodyNl = "<p>Beste {{Voornaam}},</p>"
                        + "<p>Van harte gefeliciteerd met je verjaardag! Wij wensen je een hele fijne dag.</p>"
                        + "<p>Hartelijke groet,<br>{{Adviseur}}<br>{{Kantoornaam}}</p>",
                    SubjectEn = "Happy birthday, {{FirstName}}!",
                    BodyEn = "<p>Dear {{FirstName}},</p>"
                        + "<p>Happy birthday! We wish you a wonderful day.</p>"
                        + "<p>Kind regards,<br>{{Advisor}}<br>{{OfficeName}}</p>",
                },
            ],
        };

        db.Mailings.Add(mailing);
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Twee verwerkers tegelijk, beide zagen nog niets: de ander was eerder,
            // dus diens mailing wordt opgehaald.
            db.ChangeTracker.Clear();
            // Clearing the tracker discards the failed Added entity, so a later SaveChangesAsync
            // on this context does not try to insert it again. SingleAsync throws if no row with
            // the key exists, for example when the save failed for some other reason.
            return await db.Mailings.Include(m => m.Variants)
                .SingleAsync(m => m.SystemKey == Key, ct);
        }
        return mailing;
    }

    // Goedkeuren zet de planner aan: het eerstvolgende moment komt in NextRunAt te staan.
    public async Task ApproveAsync(Mailing mailing, string ownerName, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        mailing.ApprovedAt = now;
        mailing.ApprovedByName = ownerName;
        // Approval overwrites Repeat, TimeOfDay and EndDate with the fixed birthday values,
        // whatever had been edited before, and then computes NextRunAt from them.
        mailing.Status = MailingStatus.Scheduled;
        mailing.Repeat = MailingRepeat.Daily;
        mailing.TimeOfDay = SendTime;
        mailing.EndDate = null;
        mailing.NextRunAt = MailingSchedule.FirstRun(mailing, now, MailingSchedule.Zone, false);
        mailing.UpdatedAt = now;
        mailing.UpdatedByName = ownerName;
        // The audit entry records the computed NextRunAt and is added before the single
        // SaveChangesAsync at the end.
        audit.Add("mailing.birthday_approved", entityType: "Mailing", entityId: mailing.Id.ToString(),
            data: new { mailing.NextRunAt });
        await db.SaveChangesAsync(ct);
    }

    // Uitzetten stopt de planner en wist de goedkeuring, dan staat de mailing uit.
    public void SwitchOff(Mailing mailing, string byName, string reason)
    {
        // The old status must be read before it is overwritten. Only a mailing that was actually
        // scheduled gets an audit entry. The method does not save, so the caller's
        // SaveChangesAsync persists these changes.
        var wasOn = mailing.Status == MailingStatus.Scheduled;
        mailing.Status = MailingStatus.Draft;
        mailing.NextRunAt = null;
        mailing.ApprovedAt = null;
        mailing.ApprovedByName = null;
        mailing.UpdatedAt = clock.GetUtcNow();
        mailing.UpdatedByName = byName;
        if (wasOn)
            audit.Add("mailing.birthday_switched_off", entityType: "Mailing", entityId: mailing.Id.ToString(),
                data: new { reason });
    }

    public async Task SetCustomerAsync(Guid customerId, bool on, string byName, CancellationToken ct = default)
    {
        // An opt-out row means birthday mail is off for that customer. Asking for the state that
        // already holds changes nothing and writes no audit entry, although SaveChangesAsync still
        // runs.
        var existing = await db.BirthdayMailOptOuts.SingleOrDefaultAsync(o => o.CustomerId == customerId, ct);
        if (on && existing is not null)
        {
            db.BirthdayMailOptOuts.Remove(existing);
            audit.Add("mailing.birthday_customer_on", entityType: "Customer", entityId: customerId.ToString());
        }
        else if (!on && existing is null)
        {
            db.BirthdayMailOptOuts.Add(new BirthdayMailOptOut
            {
                CustomerId = customerId,
                CreatedAt = clock.GetUtcNow(),
                CreatedByName = byName,
            });
            audit.Add("mailing.birthday_customer_off", entityType: "Customer", entityId: customerId.ToString());
        }
        await db.SaveChangesAsync(ct);
    }

    // Wie er vandaag een verjaardagsmail krijgt. Eén rij per persoon, de taal van de persoon zelf,
    // en wat er afvalt staat niet weg - dat moet de eigenaar juist zien.
    public async Task<MailingAudienceResult> FindAsync(DateOnly today, CancellationToken ct = default)
    {
        // There is one row per contact membership, so a person who is a contact at several
        // customers appears once per customer.
        var candidates = await db.ContactMemberships(today)
            .AsNoTracking()
            .Where(m => m.User.IsActive && m.User.UserType == UserType.Customer
                && m.User.Email != null && m.User.PersonId != null
                && m.User.Person!.DateOfBirth != null && m.User.Person.DateOfDeath == null
                && m.Customer.Status == CustomerStatus.Active)
            .Select(m => new
            {
                UserId = m.User.Id,
                m.User.Email,
                Name = m.User.DisplayName,
                Language = m.User.Language,
                PersonId = m.User.PersonId!.Value,
                Born = m.User.Person!.DateOfBirth!.Value,
                m.CustomerId,
                Company = m.Customer.DisplayName,
                Customer = m.Customer.PreferredLanguage,
                Manager = m.Customer.AccountManager!.DisplayName,
            })
            .ToListAsync(ct);

        // The birthday check runs in memory on the loaded list. Sorting by company name, then by
        // email, decides which membership a person is reported under when they have several.
        var born = candidates.Where(r => IsBirthdayOn(r.Born, today))
            .OrderBy(r => r.Company, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.Email, StringComparer.Ordinal)
            .ToList();

        // With nobody having a birthday, the result has an empty list, a count of zero and no
        // unreached list.
        if (born.Count == 0)
            return new MailingAudienceResult([], 0, null);

        var companyIds = born.Select(r => r.CustomerId).Distinct().ToList();
        var off = (await db.BirthdayMailOptOuts.AsNoTracking()
            .Where(o => companyIds.Contains(o.CustomerId))
            .Select(o => o.CustomerId)
            .ToListAsync(ct)).ToHashSet();

        var personIds = born.Select(r => r.PersonId).Distinct().ToList();
        // Already-sent is tracked per person and calendar year, so a person receives at most one
        // mail a year even across customers.
        var sent = (await db.BirthdayMailsSent.AsNoTracking()
            .Where(s => personIds.Contains(s.PersonId) && s.Year == today.Year)
            .Select(s => s.PersonId)
            .ToListAsync(ct)).ToHashSet();

        // Normalize can return null. Those addresses drop out here and are skipped again in the
        // loop.
        var addresses = born.Select(r => MailingAudience.Normalize(r.Email)).OfType<string>().ToList();
        var suppressed = (await db.MailingOptOuts.AsNoTracking()
            .Where(o => addresses.Contains(o.Email))
            .Select(o => o.Email)
            .ToListAsync(ct)).ToHashSet(StringComparer.Ordinal);

        var addressees = new List<MailingAddressee>();
        var unreached = new List<MailingUnreached>();
        var optedOutCount = 0;
        var counted = new HashSet<Guid>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // OrderBy is stable and puts rows of opted-out customers last. A person who is a contact
        // at A (off) and B (on) is handled through B first and is then in counted, so the A row is
        // skipped. A person found only at opted-out customers gets one unreached row per such
        // customer, because counted is not updated for them.
        foreach (var r in born.OrderBy(r => off.Contains(r.CustomerId) ? 1 : 0))
        {
            var email = MailingAudience.Normalize(r.Email);
            // Skips rows without a usable address, and later rows for a person already handled,
            // whether mailed, already sent or opted out.
            if (email is null || counted.Contains(r.PersonId))
                continue;

            if (off.Contains(r.CustomerId))
            {
                unreached.Add(new MailingUnreached(r.CustomerId, r.Company, "other", CustomerOff, email));
                continue;
            }
            if (sent.Contains(r.PersonId))
            {
                counted.Add(r.PersonId);
                unreached.Add(new MailingUnreached(r.CustomerId, r.Company, "other", AlreadySent, email));
                continue;
            }
            if (suppressed.Contains(email))
            {
                counted.Add(r.PersonId);
                optedOutCount++;
                unreached.Add(new MailingUnreached(r.CustomerId, r.Company, "other", "opted_out", email));
                continue;
            }
            // Two different people sharing one address get a single mail, sent to the first of
            // them in order. The second person is not counted and appears nowhere in the result.
            if (!seen.Add(email))
                continue;

            counted.Add(r.PersonId);
            // Language is resolved per addressee from the user's own language and the customer's
            // preferred language.
            var language = await languages.ForAsync(ct, r.Language, r.Customer);
            // The display name falls back to the company name when the user's name is blank.
            addressees.Add(new MailingAddressee(
                email,
                r.CustomerId,
                r.UserId,
                r.Company,
                string.IsNullOrWhiteSpace(r.Name) ? r.Company : r.Name,
                r.Manager,
                language,
                "other",
                r.PersonId,
                false));
        }

        // optedOutCount covers only address-level opt-outs, not customer opt-outs or people
        // already mailed this year.
        return new MailingAudienceResult(addressees, optedOutCount, unreached);
    }

    // Een postvak van waaruit de verjaardagsmail niet verzonden kon worden.
    public sealed record SenderProblem(string Mailbox, string? Name, string? Reason, int Count, DateTimeOffset LastAt);

    // De postvakken waarvoor de verjaardagsmail de afgelopen 30 dagen via een ander adres uit moest.
    public async Task<List<SenderProblem>> SenderProblemsAsync(CancellationToken ct = default)
    {
        var since = clock.GetUtcNow().AddDays(-30);

        // All sent birthday mails are loaded, and the 30-day window is applied in memory on the
        // next line.
        var sent = await db.EmailOutbox.AsNoTracking()
            .Where(m => m.Kind == EmailKind.BirthdayMail && m.SentAt != null)
            .Select(m => new { m.SentFrom, m.IntendedFrom, m.FallbackReason, m.SentAt })
            .ToListAsync(ct);

        sent = sent.Where(m => m.SentAt > since).ToList();

        // Maps normalized manager email to display name. If several managers share an address, the
        // first one is kept.
        var managers = (await db.AccountManagers.AsNoTracking()
            .Select(m => new { m.DisplayName, m.Email })
            .ToListAsync(ct))
            .GroupBy(m => m.Email.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First().DisplayName);

        // Eén regel per postvak, met de laatste poging erin. Is er daarna nog gewoon vanaf
        // dat postvak verzonden, dan is het probleem voorbij en valt de regel weg.
        return sent
            .Where(m => m.IntendedFrom is not null && m.FallbackReason is not null)
            .GroupBy(m => m.IntendedFrom!.Trim().ToLowerInvariant())
            .Select(g =>
            {
                // Example: a fallback from a mailbox on the 3rd followed by a normal send with
                // SentFrom equal to that mailbox on the 5th marks the problem as solved. The group
                // key is trimmed and lower-cased, while SentFrom is compared case-insensitively
                // but untrimmed.
                var lastAt = g.Max(m => m.SentAt!.Value);
                var solved = sent.Any(m => m.IntendedFrom is null
                    && string.Equals(m.SentFrom, g.Key, StringComparison.OrdinalIgnoreCase)
                    && m.SentAt > lastAt);
                if (solved)
                    return null;
                // The reason comes from the most recent fallback, and Count is the number of
                // fallbacks for that mailbox inside the window.
                return new SenderProblem(g.Key, managers.GetValueOrDefault(g.Key),
                    g.OrderByDescending(m => m.SentAt).First().FallbackReason, g.Count(), lastAt);
            })
            .OfType<SenderProblem>()
            .OrderByDescending(p => p.LastAt)
            .ToList();
    }

    // Het PowerShell-commando waarmee de beheerder de postvakken als afzender toestaat.
    public static string AllowCommand(string groupName, IEnumerable<string> mailboxes)
    {
        // Each mailbox produces one command line. With no mailboxes, the script is only the
        // Connect-ExchangeOnline line.
        var lines = mailboxes.Select(m => $"Add-DistributionGroupMember -Identity \"{Quote(groupName)}\" -Member \"{Quote(m)}\" -BypassSecurityGroupManagerCheck");
        // Lines are joined with a bare newline, with no trailing newline.
        return "Connect-ExchangeOnline\n" + string.Join("\n", lines);
    }

    // Tekst tussen dubbele aanhalingstekens in PowerShell: backtick, " en $ blijven letterlijk.
    private static string Quote(string value) =>
        (value ?? string.Empty).Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$");

    // Hoeveel er binnen de komende paar dagen jarig zijn, tellend zoals de mail ze telt:
    // één persoon die bij meerdere klanten het contact is telt één keer.
    public async Task<int> UpcomingAsync(DateOnly from, int days = 30, CancellationToken ct = default)
    {
        // Applies the same contact filters as FindAsync. Distinct drops repeated person and
        // birth-date pairs coming from several memberships.
        var candidates = await db.ContactMemberships(from)
            .AsNoTracking()
            .Where(m => m.User.IsActive && m.User.UserType == UserType.Customer
                && m.User.Email != null && m.User.PersonId != null
                && m.User.Person!.DateOfBirth != null && m.User.Person.DateOfDeath == null
                && m.Customer.Status == CustomerStatus.Active)
            .Select(m => new { PersonId = m.User.PersonId!.Value, Born = m.User.Person!.DateOfBirth!.Value })
            .Distinct()
            .ToListAsync(ct);

        // Checks days from `from` inclusive to from+days-1, so days = 30 from 1 March covers 1–30
        // March. Customer opt-outs, address opt-outs and already-sent records are not consulted
        // here. A days value of 0 yields 0, and a negative value makes Enumerable.Range throw.
        return candidates.DistinctBy(b => b.PersonId)
            .Count(b => Enumerable.Range(0, days).Any(d => IsBirthdayOn(b.Born, from.AddDays(d))));
    }
}
