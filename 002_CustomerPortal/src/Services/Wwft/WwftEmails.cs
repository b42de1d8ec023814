/*
 * Builds the WWFT emails and adds them to the EmailOutbox set as pending messages. Nothing here
 * sends mail or calls SaveChanges, so the messages persist only when the caller saves the context.
 * QueueQuestionnaireAsync adds one message per reachable contact of a customer, each rendered
 * inside a culture scope for that contact's language. QueueDigestAsync adds a single staff message
 * that lists review lines split into overdue and upcoming sections. Both methods get the portal
 * address from BaseUrlAsync.
 */
using System.Linq;
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The emails around a WWFT questionnaire, in the customer's own language. These are the real messages the
/// portal sends: the request for the questions, the "is this still right?" check before a review, and
/// their reminders.
///
/// A configured public base address wins over the current request; without a request the given fallback
/// or the stored setting is used.
/// </summary>
public class WwftEmails
{
    private readonly AppDbContext _db;
    private readonly BrandingCache _branding;
    private readonly LanguageSettings _languages;
    private readonly PortalLinks _links;
    private readonly Microsoft.Extensions.Options.IOptions<PortalOptions> _options;
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _http;
    private readonly TimeProvider _clock;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public WwftEmails(
        AppDbContext db, BrandingCache branding, LanguageSettings languages, PortalLinks links,
        IOptions<PortalOptions> options, IHttpContextAccessor http, TimeProvider clock,
        IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _branding = branding;
        _languages = languages;
        _links = links;
        _options = options;
        _http = http;
        _clock = clock;
        _localizer = L;
    }

    public enum QuestionnaireMail
    {
        Questions = 0,
        ReviewCheck = 1,
        Reminder = 2,
    }

    /// <summary>
    /// Resolves the base address in a fixed order: configured PublicBaseUrl, then the current HTTP
    /// request, then the fallback, then the stored "Wwft:BaseUrl" setting. Any trailing slash is
    /// trimmed, so callers can append a path starting with "/". A non-null fallback, even an empty
    /// one, skips the database lookup. If nothing is found the result is "". SingleOrDefaultAsync
    /// throws if more than one setting row has that key.
    /// </summary>
    public async Task<string> BaseUrlAsync(string? fallback = null, CancellationToken ct = default)
    {
        // A whitespace-only value counts as unset.
        if (!string.IsNullOrWhiteSpace(_options.Value.PublicBaseUrl))
        {
            return _options.Value.PublicBaseUrl.TrimEnd('/');
        }
        var request = _http.HttpContext?.Request;
        if (request is not null)
        {
            // Outside a request, such as in a background job, HttpContext is null and this branch
            // is skipped.
            return _links.Build(request, "").TrimEnd('/');
        }
        return (fallback ?? await _db.Settings.AsNoTracking()
                .Where(s => s.Key == "Wwft:BaseUrl").Select(s => s.Value).SingleOrDefaultAsync(ct) ?? "")
            .TrimEnd('/');
    }

    /// <summary>
    /// Returns the number of messages added. It is 0 when the customer is not Active or has no
    /// active contact with an email. The baseUrl argument is only a fallback: config and the
    /// current request take precedence.
    /// </summary>
    public async Task<int> QueueQuestionnaireAsync(
        Customer customer, string baseUrl, CancellationToken ct = default,
        QuestionnaireMail kind = QuestionnaireMail.Questions, DateOnly? reviewDate = null)
    {
        if (customer.Status != CustomerStatus.Active)
        {
            return 0;
        }
        // Contacts are resolved as of today's UTC date. Only active users with a non-null email
        // are kept.
        var contacts = await _db.ContactUsers(customer.Id, DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime))
            .AsNoTracking().Where(u => u.IsActive && u.Email != null)
            .Select(u => new { Email = u.Email!, u.DisplayName, u.Language }).ToListAsync(ct);
        if (contacts.Count == 0)
        {
            return 0;
        }
        Brand brand = await _branding.GetAsync(ct);
        BrandingSettings b = brand.Settings;
        // BaseUrlAsync has trimmed the trailing slash, so a base ending in "/" still yields a
        // single slash before "Portal/Wwft".
        string url = await BaseUrlAsync(baseUrl, ct) + "/Portal/Wwft";
        // One timestamp for the whole batch, so every message gets the same CreatedAt and
        // NextAttemptAt and is due at once.
        DateTimeOffset now = _clock.GetUtcNow();
        foreach (var recipient in contacts)
        {
            // The recipient's own language is tried first, then the customer's preferred language.
            // The culture scope that follows makes the localizer and date formats use that
            // language until the end of the loop iteration.
            string language = await _languages.ForAsync(ct, recipient.Language, customer.PreferredLanguage);
            using CultureScope _ = CultureScope.Use(language);
            // If the branded company name is empty after removing control characters, the
            // localized "We" is used instead.
            string admin = Plain(b.CompanyName) is { Length: > 0 } name ? name : _localizer["We"].Value;
            StringBuilder text = new StringBuilder()
                .Append((string)_localizer["Hello {0},", Plain(recipient.DisplayName)]).Append("\n\n");
            // Only Questions uses the yearly wording. ReviewCheck and Reminder share the review
            // wording, and Reminder adds one extra line before it.
            if (kind == QuestionnaireMail.Questions)
            {
                text.Append((string)_localizer[
                        "By law (the Dutch Wwft) {0} must check every year who its clients are and who owns and controls them. Please confirm or update the details of {1} in the portal. It takes about five minutes.",
                        admin, Plain(customer.DisplayName)])
                    .Append("\n\n");
            }
            else
            {
                if (kind == QuestionnaireMail.Reminder)
                {
                    text.Append((string)_localizer["A friendly reminder: we have not received your check yet."]).Append("\n\n");
                }
                // The date pattern itself is a localized string, so the language decides the
                // day/month order. A null reviewDate is shown as "-".
                text.Append((string)_localizer[
                        "By law {0} checks regularly who its clients are and who owns and controls them. The next check of {1} is planned for {2}. Please check and confirm in the portal: the company details, the owners (UBOs) and whether the ID documents are still valid. It takes about five minutes.",
                        admin, Plain(customer.DisplayName), reviewDate?.ToString((string)_localizer["d MMMM yyyy"],
                            LocalizerCulture.FormatCulture(_localizer)) ?? "-"])
                    .Append("\n\n");
            }
            text.Append(BrandedEmail.Button(kind == QuestionnaireMail.Questions
                    ? (string)_localizer["Answer the questions"] : (string)_localizer["Check my details"], url)).Append("\n\n")
                .Append((string)_localizer["{0} will never ask for your password or sign-in code by email or phone.", admin])
                .Append("\n\n").Append((string)_localizer["Button not working? Copy this address into your browser:"])
                .Append('\n').Append(url);
            // Only Reminder gets the reminder subject. ReviewCheck uses the same subject as
            // Questions. Subjects are capped at 300 characters.
            _db.EmailOutbox.Add(new EmailOutboxMessage
            {
                Id = Guid.NewGuid(),
                Kind = EmailKind.WwftQuestionnaire,
                To = recipient.Email,
                Subject = Cut(kind == QuestionnaireMail.Reminder
                    ? (string)_localizer["{0}: reminder, please check your company details", b.PortalName]
                    : (string)_localizer["{0}: please confirm your company details (Wwft)", b.PortalName], 300),
                BodyText = text.ToString(),
                Language = language,
                RelatedCustomerId = customer.Id,
                Status = EmailStatus.Pending,
                CreatedAt = now,
                NextAttemptAt = now,
            });
        }
        return contacts.Count;
    }

    /// <summary>
    /// One review row for the digest. An empty Reasons list is shown as "Periodic review".
    /// </summary>
    public record DigestLine(string CompanyName, DateOnly Due, IReadOnlyList<WwftReviewReason> Reasons);

    /// <summary>
    /// One email for one account manager: the reviews that are overdue and those still to come, with the
    /// companies and the reasons why, and a link to the reviews page.
    /// </summary>
    public async Task QueueDigestAsync(
        AccountManager manager, string? userLanguage, DateOnly today, IReadOnlyList<DigestLine> lines, CancellationToken ct = default)
    {
        // Nothing is queued for an empty list or an inactive manager.
        if (lines.Count == 0 || !manager.IsActive)
        {
            return;
        }
        string language = await _languages.ForAsync(ct, userLanguage, manager.Language);
        using CultureScope _ = CultureScope.Use(language);
        string portalName = (await _branding.GetAsync(ct)).Settings.PortalName;
        StringBuilder text = new StringBuilder()
            .Append((string)_localizer["Hello {0},", Plain(manager.DisplayName)]).Append("\n\n")
            .Append((string)_localizer["Your client due diligence reviews this week:"]).Append('\n');
        // Appends to the captured builder. Rows are sorted by due date, then by company name,
        // case-insensitive in the current (scoped) culture. A section with no rows is left out
        // entirely, header included.
        void Section(string title, IEnumerable<DigestLine> part)
        {
            List<DigestLine> rows = part.OrderBy(l => l.Due)
                .ThenBy(l => l.CompanyName, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (rows.Count == 0)
            {
                return;
            }
            text.Append('\n').Append(title).Append(" (").Append(rows.Count).Append(")\n");
            foreach (DigestLine l in rows)
            {
                text.Append("- ").Append(Plain(l.CompanyName)).Append(": ")
                    .Append(l.Due.ToString((string)_localizer["d MMMM yyyy"],
                        LocalizerCulture.FormatCulture(_localizer))).Append(" · ")
                    .Append(l.Reasons.Count == 0 ? (string)_localizer["Periodic review"]
                        : Plain(string.Join("; ", l.Reasons.Select(r => WwftReviewTriggers.Describe(r, _localizer)))))
                    .Append('\n');
            }
        }
        // The split depends only on the date. A line due today is not overdue, and every line not
        // overdue goes into the second section, however far ahead it is.
        Section((string)_localizer["Overdue"], lines.Where(l => l.Due < today));
        Section((string)_localizer["Within 3 months"], lines.Where(l => l.Due >= today));
        text.Append('\n').Append((string)_localizer[
                "Open Reviews in the portal and press \"Start review\": what the client confirmed and the previous review are already filled in."])
            .Append('\n');
        // With no fallback, this reads the stored setting when there is no request and no
        // configured address.
        text.Append(await BaseUrlAsync(null, ct))
            .Append("/Admin/Wwft/Reviews");
        DateTimeOffset now = _clock.GetUtcNow();
        // Unlike the questionnaire messages, no RelatedCustomerId is set, because one digest
        // covers many companies.
        _db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(),
            Kind = EmailKind.StaffNotification,
            To = manager.Email,
            Subject = Cut((string)_localizer["{0}: client due diligence reviews this week", portalName], 300),
            BodyText = text.ToString(),
            Language = language,
            Status = EmailStatus.Pending,
            CreatedAt = now,
            NextAttemptAt = now,
        });
    }

    /// <summary>
    /// Keeps the result within max characters. For example, a 310-character subject with max 300
    /// becomes its first 297 characters plus "...", 300 in total. This relies on max being at least
    /// 3.
    /// </summary>
    private static string Cut(string value, int max) => value.Length <= max ? value : value[..(max - 3)] + "...";

    /// <summary>
    /// Removes control characters, including newlines and tabs, so names cannot break the
    /// plain-text line layout. Null becomes "".
    /// </summary>
    private static string Plain(string? value)
    {
        return new string((value ?? "").Where(c => !char.IsControl(c)).ToArray());
    }
}
