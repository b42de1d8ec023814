/*
 * Builds each advisor's weekly email and queues it in the outbox. The email holds law changes
 * matched to that advisor's clients, new subsidy schemes and possible allowances. ComposeAsync
 * reads the advisor's last digest time, collects items fetched since then, matches them through
 * the shared client rules and renders subject and body inside the recipient's culture. RunAsync
 * calls ComposeAsync for each active advisor and queues a mail when there is content or empty
 * mails are enabled. It then moves the advisor's last digest time forward, so the next run starts
 * where this one ended.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Rvo;
using CustomerPortal.Services.Tax;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.LawWatch;

/// <summary>De wekelijkse wetgevingsmail: per accountmanager de wijzigingen die een klant raken.</summary>
/// <remarks>
/// De mail gaat naar de accountmanager van een klant, in <b>zijn</b> taal. Het maken is gescheiden van het
/// versturen: <see cref="ComposeAsync"/> stelt het bericht samen, <see cref="RunAsync"/> zet het klaar. Een
/// ontvanger kan zich afmelden.
/// </remarks>
public class LawWatchDigest(AppDbContext db, LawWatchSettingsStore store, ClientFactsLoader facts,
    BrandingCache branding, LanguageSettings languages, IOptions<PortalOptions> options,
    AuditLog audit, RvoDigestSection rvo, Tax.AllowanceDigestSection allowanceSection,
    TimeProvider clock, IStringLocalizer<SharedResource> L)
{
    /// <summary>
    /// Caps keep one email readable; whatever is cut off is reported as a count ("And 7 more")
    /// instead of being dropped silently.
    /// </summary>
    public const int MaxItemsPerEmail = 40;
    /// <summary>
    /// Applies per law item and per subsidy scheme alike; a 30-client item lists 25 names plus "and
    /// 5 more".
    /// </summary>
    public const int MaxClientsPerItem = 25;
    /// <summary>
    /// Also reused as the cap on allowance customers in AppendAllowances.
    /// </summary>
    public const int MaxSubsidiesPerEmail = 20;

    /// <summary>
    /// Koppelt items aan klanten op de <b>gedeelde</b> regels (<c>settings.ClientRules</c>), niet op één
    /// hardgecodeerd patroon.
    /// </summary>
    public static List<MatchedItem> Match(IEnumerable<LawWatchItem> items, IReadOnlyList<ClientFacts> clients,
        LawWatchSettings settings)
    {
        // Rules are parsed once per call and shared by every item, instead of being parsed again
        // for each item.
        var rules = ClientRules.Parse(settings.ClientRules);
        // Every item is returned, even one with no matching clients; ComposeAsync filters those
        // out afterwards.
        return [.. items.Select(i => new MatchedItem(i, ClientRules.Match(LawTopics.Split(i.Topics), clients, rules)))];
    }

    /// <summary>Stelt het bericht voor <paramref name="advisorId"/> samen. Null als die er niet (meer) is.</summary>
    public async Task<DigestDraft?> ComposeAsync(Guid advisorId, CancellationToken ct = default)
    {
        // The User is loaded because its language setting takes precedence when choosing the email
        // language.
        var advisor = await db.AccountManagers.AsNoTracking().Include(m => m.User)
            .SingleOrDefaultAsync(m => m.Id == advisorId, ct);
        if (advisor is null) return null;

        var settings = await store.GetAsync(ct);
        var until = clock.GetUtcNow();
        // Without a stored time the window falls back to the last seven days before now.
        var since = await store.GetTimeAsync(LawWatchSettingsStore.LastDigestKey(advisorId), ct) ?? until.AddDays(-7);

        // The lower bound is exclusive and the upper bound inclusive, so an item fetched exactly
        // at the previous run's until is not reported twice.
        var items = await db.LawWatchItems.AsNoTracking().Where(i => i.FetchedAt > since && i.FetchedAt <= until)
            .ToListAsync(ct);
        var clients = await facts.LoadAsync(advisorId, ct);
        // Items touching the most clients come first; ties are broken by newest PublishedAt,
        // falling back to FetchedAt.
        var matched = Match(items, clients, settings).Where(m => m.Clients.Count > 0)
            .OrderByDescending(m => m.Clients.Count).ThenByDescending(m => m.Item.PublishedAt ?? m.Item.FetchedAt)
            .ToList();
        // De RVO-paragraaf gaat mee in dezelfde mail: één mail per accountmanager per week.
        var subsidies = await rvo.ComposeAsync(advisorId, since, until, ct);
        // Vermoedelijk recht op toeslag gaat óók mee in dezelfde mail; de sectie onthoudt zelf wat er de
        // vorige keer is gemeld.
        var allowances = await allowanceSection.ComposeAsync(advisorId, ct);

        // Taal van de contactpersoon (zelfde patroon als elk ander bericht); de inhoud, niet alleen het
        // onderwerp, staat in die taal, dus binnen een CultureScope.
        var language = await languages.ForAsync(ct, advisor.User?.Language, advisor.Language);
        // Both values are assigned inside the culture scope so that every localized string and
        // date uses the recipient's language.
        string subject, body;
        using (CultureScope.Use(language))
        {
            var br = await branding.GetAsync(ct);
            // The subject names the first non-empty section in the order law changes, subsidies,
            // allowances; for allowances it counts distinct customers, so 3 hints for 2 customers
            // read "(2)".
            subject = matched.Count > 0
                ? $"{br.Settings.PortalName}: {L["law changes for your clients ({0})", matched.Count]}"
                : subsidies.Count > 0
                    ? $"{br.Settings.PortalName}: {L["new subsidy opportunities for your clients ({0})", subsidies.Count]}"
                    : allowances.Items.Count > 0
                        ? $"{br.Settings.PortalName}: {L["possible allowances for your clients ({0})",
                            allowances.Items.Select(i => i.CustomerId).Distinct().Count()]}"
                        : $"{br.Settings.PortalName}: {L["no law changes for your clients this week"]}";
            // Body must run here: it reads CultureInfo.CurrentCulture and the localizer, which the
            // scope has switched.
            body = Body(advisor, matched, subsidies, allowances.Items, BaseUrl(settings));
        }

        // Opted-out advisors still get a draft, marked as opted out, so a caller can show it;
        // RunAsync skips such drafts.
        return new DigestDraft(advisor, since, until, matched, language, subject, body,
            await store.IsOptedOutAsync(advisorId, ct), subsidies, allowances);
    }

    /// <summary>
    /// Returns null when no base URL is configured; callers then leave out every link and button.
    /// </summary>
    private string? BaseUrl(LawWatchSettings settings)
    {
        // The portal-wide PublicBaseUrl wins over the law-watch setting whenever it is not blank.
        var url = string.IsNullOrWhiteSpace(options.Value.PublicBaseUrl) ? settings.BaseUrl : options.Value.PublicBaseUrl;
        // Trailing slashes are trimmed so paths such as "/Admin/LawWatch" can be appended without
        // doubling the slash.
        var trimmed = url?.TrimEnd('/');
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private string Body(AccountManager advisor, IReadOnlyList<MatchedItem> items,
        IReadOnlyList<RvoDigestItem> subsidies, IReadOnlyList<AllowanceDigestItem> allowances, string? baseUrl)
    {
        // Holds the culture set by the scope in ComposeAsync, that is the recipient's, despite the
        // variable name.
        var nl = System.Globalization.CultureInfo.CurrentCulture;
        var sb = new System.Text.StringBuilder();
        sb.Append(L["Hello {0},", advisor.DisplayName]).Append("\n\n");
        // When only subsidies or allowances are present, the "nothing found" sentence would
        // contradict the rest of the email.
        if (items.Count == 0 && (subsidies.Count > 0 || allowances.Count > 0))
        {
            // De metatekst volgt wat er overblijft: alleen subsidies of toeslagen in de mail, dan geen week-zonder-inhoud-zin.
        }
        else if (items.Count == 0)
        {
            sb.Append(L["The law-change tracker found nothing this week that matches your clients."]).Append("\n\n");
        }
        else
        {
            sb.Append(L["These changes from wetten.overheid.nl and the Belastingdienst may matter to your clients. They are hints from simple rules, not advice: you decide what applies."]).Append('\n');

            // Numbering is 1-based and restarts in every section; only the first MaxItemsPerEmail
            // items are written.
            foreach (var (m, n) in items.Take(MaxItemsPerEmail).Select((m, i) => (m, i)))
            {
                var item = m.Item;
                sb.Append('\n').Append((n + 1).ToString(nl)).Append(". ").Append(item.Title).Append('\n');
                // Any source other than Wetten is labelled Belastingdienst.
                var meta = new List<string> { item.Source == LawWatchSource.Wetten ? "wetten.overheid.nl" : "Belastingdienst" };
                // Dates use the recipient culture, so month names come out in that language.
                if (item.PublishedAt is { } pub) meta.Add(pub.ToString("d MMMM yyyy", nl));
                if (item.EffectiveDate is { } from) meta.Add(L["applies from {0}", from.ToString("d MMMM yyyy", nl)]);
                sb.Append(string.Join(" · ", meta)).Append('\n');
                // Topic names are keys that are localized one by one before being joined.
                var topicNames = LawTopics.Split(item.Topics).Select(t => L[LawTopics.NameOf(t)].Value).ToList();
                if (topicNames.Count > 0)
                    sb.Append(L["Topics: {0}", string.Join(", ", topicNames)]).Append('\n');
                // Only Belastingdienst items show a summary; longer ones are cut to 299 characters
                // plus an ellipsis, 300 in total.
                if (!string.IsNullOrEmpty(item.Summary) && item.Source == LawWatchSource.Belastingdienst)
                    sb.Append(item.Summary.Length > 300 ? item.Summary[..299] + "…" : item.Summary).Append('\n');
                sb.Append(L["Your clients:"]).Append('\n');
                foreach (var c in m.Clients.Take(MaxClientsPerItem))
                {
                    sb.Append("- ").Append(c.Client.Name).Append(" (").Append(Reasons(c.Reasons)).Append(')');
                    // The link goes to the client's company page in the admin area.
                    if (baseUrl is not null) sb.Append(": ").Append(baseUrl).Append("/Admin/Customers/Company/").Append(c.Client.CustomerId);
                    sb.Append('\n');
                }
                if (m.Clients.Count > MaxClientsPerItem)
                    sb.Append(L["and {0} more", m.Clients.Count - MaxClientsPerItem]).Append('\n');
                sb.Append(L["Official source: {0}", item.Url]).Append('\n');
            }

            // With 47 matched items, 40 are listed and the line reports 7 more.
            if (items.Count > MaxItemsPerEmail)
                sb.Append('\n').Append(L["And {0} more items on the Law changes page.", items.Count - MaxItemsPerEmail]).Append('\n');
        }

        if (subsidies.Count > 0)
            AppendSubsidies(sb, subsidies, baseUrl);

        if (allowances.Count > 0)
            AppendAllowances(sb, allowances, baseUrl);

        // The button needs an absolute URL, so it is added only when a base URL exists.
        if (baseUrl is not null)
            sb.Append('\n').Append(BrandedEmail.Button(L["Open law changes"], $"{baseUrl}/Admin/LawWatch")).Append('\n');
        // The footer always closes the body, whatever the sections contain.
        sb.Append('\n').Append(L["You get this email weekly because you are an advisor in the portal. You can switch it off for yourself on the Law changes page."]);
        return sb.ToString();
    }

    /// <summary>Subsidies-paragraaf: één blok per scheme, een regel per klant met zijn aanleiding.</summary>
    private void AppendSubsidies(System.Text.StringBuilder sb, IReadOnlyList<RvoDigestItem> subsidies, string? baseUrl)
    {
        // The heading and intro are written only when there is at least one subsidy, because Body
        // checks the count first.
        sb.Append('\n').Append(L["New subsidy opportunities (RVO)"]).Append('\n');
        sb.Append(L["Schemes of RVO.nl that newly match your clients by their SBI codes and target groups. Check the conditions on rvo.nl: a match is a hint, not advice."]).Append('\n');

        foreach (var (s, n) in subsidies.Take(MaxSubsidiesPerEmail).Select((s, i) => (s, i)))
        {
            sb.Append('\n').Append((n + 1).ToString(System.Globalization.CultureInfo.CurrentCulture))
                .Append(". ").Append(s.Scheme.Title).Append('\n');
            // Some schemes have no status line; then the line is omitted.
            var status = RvoText.StatusLine(s.Scheme, L);
            if (status is not null) sb.Append(status).Append('\n');
            sb.Append(L["Your clients:"]).Append('\n');
            // Each company arrives as a tuple; its detail is localized into the reason text.
            foreach (var (clientId, name, detail) in s.Companies.Take(MaxClientsPerItem))
            {
                sb.Append("- ").Append(name).Append(" (").Append(RvoText.Reasons(detail, L)).Append(')');
                if (baseUrl is not null) sb.Append(": ").Append(baseUrl).Append("/Admin/Customers/Company/").Append(clientId);
                sb.Append('\n');
            }
            if (s.Companies.Count > MaxClientsPerItem)
                sb.Append(L["and {0} more", s.Companies.Count - MaxClientsPerItem]).Append('\n');
            sb.Append(L["Official source: {0}", s.Scheme.Url]).Append('\n');
        }

        // The overflow count refers to schemes beyond the first 20.
        if (subsidies.Count > MaxSubsidiesPerEmail)
            sb.Append('\n').Append(L["And {0} more on the Subsidies (RVO) page.", subsidies.Count - MaxSubsidiesPerEmail]).Append('\n');
        if (baseUrl is not null)
            sb.Append('\n').Append(BrandedEmail.Button(L["Open subsidies"], $"{baseUrl}/Admin/Subsidies")).Append('\n');
    }

    /// <summary>
    /// Toeslagen-paragraaf: één blok per klant, een regel per hint. Het bedrag reist mee in dezelfde regel,
    /// met de melding als het niet is gecontroleerd.
    /// </summary>
    private void AppendAllowances(System.Text.StringBuilder sb, IReadOnlyList<AllowanceDigestItem> allowances, string? baseUrl)
    {
        sb.Append('\n').Append(L["Possibly entitled to allowances"]).Append('\n');
        sb.Append(L["Simple rules on the data in the portal suggest these private clients may be entitled to an allowance or tax credit that is not in the portal yet. A hint, not advice: you decide."]).Append('\n');

        // Each block is one customer with all of that customer's hints, capped at
        // MaxSubsidiesPerEmail customers.
        foreach (var (customer, n) in allowances.Take(MaxSubsidiesPerEmail).Select((a, i) => (a, i)))
        {
            sb.Append('\n').Append((n + 1).ToString(System.Globalization.CultureInfo.CurrentCulture))
                .Append(". ").Append(customer.Name).Append(" (").Append(customer.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(')');
            // The link opens the customer's tax tab for that year through the ty query value.
            if (baseUrl is not null) sb.Append(": ").Append(baseUrl).Append("/Admin/Customers/Details/")
                .Append(customer.CustomerId).Append("?ty=").Append(customer.Year.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append("#tab-tax");
            sb.Append('\n');
            foreach (var h in customer.Hints)
            {
                sb.Append("- ").Append(AllowanceText.Hint(h.Kind, L));
                // Only child-budget hints carry a person name, and only a non-empty name is shown.
                if (h.Kind == AllowanceKind.ChildBudget && h.PersonName is { Length: > 0 } who)
                    sb.Append(" (").Append(who).Append(')');
                if (h.Amount is { } amount)
                    sb.Append(": ").Append(L["about {0} per year", AllowanceText.Euro(amount)]);
                // An unverified amount keeps its figure but is flagged in the same line.
                if (h.AmountUnverified)
                    sb.Append(" (").Append(L["amount not verified"]).Append(')');
                sb.Append('\n');
            }
            // A recovery letter for that year is added as one more bullet under the customer.
            if (customer.Recovery)
                sb.Append("- ").Append(L["A recovery letter of Dienst Toeslagen for {0} is in the portal.",
                    customer.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)]).Append('\n');
        }

        // The count refers to customers beyond the first 20, not to hints.
        if (allowances.Count > MaxSubsidiesPerEmail)
            sb.Append('\n').Append(L["and {0} more", allowances.Count - MaxSubsidiesPerEmail]).Append('\n');
    }

    /// <summary>De aanleidingen voor een klant in de taal van de ontvanger, bedragen opgemaakt, zonder dubbele.</summary>
    public string Reasons(IEnumerable<MatchReason> reasons) => string.Join(", ",
        reasons.Select(r => r.Amount is { } a ? L[r.Text, a.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)].Value : L[r.Text].Value).Distinct());

    /// <summary>
    /// De wekelijkse ronde voor alle actieve accountmanagers met een e-mailadres. Een mail zonder inhoud gaat
    /// alleen weg als dat is ingesteld; wie zich afmeldde krijgt niets.
    /// </summary>
    public async Task<int> RunAsync(string trigger, CancellationToken ct)
    {
        // Settings are read once for the whole run; SendWhenEmpty decides about empty drafts.
        var settings = await store.GetAsync(ct);
        var ids = await db.AccountManagers.AsNoTracking().Where(m => m.IsActive && m.Email != "")
            .Select(m => m.Id).ToListAsync(ct);
        // Counts only queued emails, not advisors processed.
        var queued = 0;
        foreach (var id in ids)
        {
            var draft = await ComposeAsync(id, ct);
            // A missing advisor or an opted-out one gets nothing saved, so their last digest time
            // stays where it was.
            if (draft is null || draft.OptedOut) continue;
            // HasContent comes from the draft; when it is false the mail is queued only if empty
            // mails are enabled.
            if (draft.HasContent || settings.SendWhenEmpty)
            {
                // NextAttemptAt equal to CreatedAt marks the message as due at once.
                var now = clock.GetUtcNow();
                var message = new EmailOutboxMessage
                {
                    Id = Guid.NewGuid(), Kind = EmailKind.StaffNotification, To = draft.Advisor.Email,
                    Subject = draft.Subject.Length > 300 ? draft.Subject[..300] : draft.Subject, BodyText = draft.Body,
                    Language = draft.Language, Status = EmailStatus.Pending,
                    CreatedAt = now, NextAttemptAt = now
                };
                db.EmailOutbox.Add(message);
                // The audit entry records the counts per section and the outbox id, which links
                // the log to the queued message.
                audit.Add("lawwatch.digest_sent", null, "AccountManager", id.ToString(),
                    new { trigger, items = draft.Items.Count, subsidies = draft.Subsidies?.Count ?? 0,
                        allowances = draft.Allowances?.Items.Count ?? 0, clients = draft.ClientCount,
                        outbox = message.Id }, null, "Law-change tracker");
                queued++;
            }
            // The window moves forward even when no mail was queued, so an empty week is not
            // reconsidered next time.
            await store.SetTimeAsync(LawWatchSettingsStore.LastDigestKey(id), draft.Until, ct);
            // Wat nu gemeld is, onthoudt de toeslagensectie voor de volgende keer.
            if (draft.Allowances is { } seen && !draft.OptedOut)
                await allowanceSection.RememberAsync(id, seen, ct);
            // Saving after each advisor keeps that advisor's queued message and state together
            // before the next advisor is composed.
            await db.SaveChangesAsync(ct);
        }
        return queued;
    }
}
