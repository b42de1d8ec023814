/*
 * Provides the built-in document request checklists and the helpers that move checklist items
 * between stored JSON, an editable plain-text form and the list one client sees. SeedAsync writes
 * the built-ins into the templates table once per BuiltInVersion. It refreshes a row only while
 * its UpdatedByName is still "system", and it records progress in two settings rows. Items and
 * ItemsToJson read and write the ItemsJson column, while ParseText and ToText convert to and from
 * a line format with '#' headings and '|'-separated fields. Combine merges several templates, Fill
 * renders the result for one client's period and language, and Distinct and RequestTitle finish
 * the request.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.DocumentRequests;

public static partial class RequestTemplates
{
    /// <summary>
    /// Setting row holding the built-in version last applied by SeedAsync; when it is missing but
    /// SeededKey exists, the database counts as version 1.
    /// </summary>
    public const string VersionKey = "Requests:BuiltInTemplatesVersion";
    /// <summary>
    /// Setting row whose presence marks that built-ins were seeded at least once; SeedAsync checks
    /// only that the key exists, never its value.
    /// </summary>
    public const string SeededKey = "Requests:BuiltInTemplatesSeeded";
    /// <summary>
    /// SeedAsync returns early once the stored version is at or above this number, so raising it
    /// makes the next call run again.
    /// </summary>
    public const int BuiltInVersion = 3;
    /// <summary>
    /// Built-in keys no longer listed in BuiltIns; SeedAsync deactivates their rows while still
    /// owned by "system" but leaves them in the table.
    /// </summary>
    public static readonly IReadOnlyList<string> RetiredKeys = ["zzp"];
    /// <summary>
    /// Shorthand for a required item; O below is the same with Optional set to true. The key comes
    /// before the optional description in the arguments, unlike the record's order.
    /// </summary>
    private static RequestTemplateItem I(string section, string title, string key, string? description = null) =>
        new(section, title, description, key, false);
    private static RequestTemplateItem O(string section, string title, string key, string? description = null) =>
        new(section, title, description, key, true);
    /// <summary>
    /// Legal forms served by the partnership template, turned into a list for its
    /// RequestClientTypes.
    /// </summary>
    private static readonly LegalForm[] Partnerships =
        [LegalForm.GeneralPartnership, LegalForm.LimitedPartnership, LegalForm.ProfessionalPartnership,
            LegalForm.Rederij, LegalForm.EESV];
    /// <summary>
    /// Items shared by the three annual-accounts templates, spread into each with '..'; being a
    /// method, it builds a fresh array per call. Placeholders such as {year} stay in the text here
    /// and are passed to RequestPeriod.Fill when Fill renders a request.
    /// </summary>
    private static RequestTemplateItem[] AnnualCore() =>
    [
        I("Bank", "Jaaroverzichten van alle zakelijke rekeningen per 31 december {year}", "bank.annual-statements",
            "Betaal-, spaar- en depositorekeningen, met saldo en rente."),
        I("Bank", "Bankafschriften {year}", "bank.statements"),
        I("Administratie", "Verkoopfacturen {year}", "sales.invoices"),
        I("Administratie", "Inkoopfacturen en bonnetjes {year}", "purchases.invoices"),
        O("Administratie", "Kasboek {year}", "business.cash", "Als er contant wordt ontvangen of betaald."),
        I("Btw", "Btw-aangiften {year}", "vat.returns", "Inclusief eventuele suppletie."),
        I("Balansposten per 31 december", "Openstaande debiteuren per 31 december {year}", "business.receivables"),
        I("Balansposten per 31 december", "Openstaande crediteuren per 31 december {year}", "business.payables"),
        O("Balansposten per 31 december", "Voorraadopname per 31 december {year}", "business.inventory"),
        O("Bezittingen en financiering", "Overzicht investeringen {year}", "business.investments", "Aankoopfacturen van bedrijfsmiddelen."),
        O("Bezittingen en financiering", "Lease- en autogegevens", "business.vehicles", "Leasecontract, kenteken en kilometers privé/zakelijk."),
        O("Bezittingen en financiering", "Leningen: overeenkomsten en jaaroverzichten {year}", "loans"),
        O("Bezittingen en financiering", "WOZ-beschikking bedrijfspand {year}", "business.woz"),
        O("Personeel", "Loonjournaal en jaaropgaven personeel {year}", "payroll.journal"),
        O("Contracten", "Nieuwe of gewijzigde contracten", "contracts"),
        O("Jaarstukken", "Jaarrekening vorig jaar", "annual.previous", "Alleen als wij die niet hebben opgesteld."),
    ];
    /// <summary>
    /// Owner's private items appended to the sole-proprietorship and partnership templates; an
    /// expression-bodied property, so each read builds a new array.
    /// </summary>
    private static RequestTemplateItem[] OwnerPrivate =>
    [
        I("Privé", "Jaaroverzicht zorgverzekering {year}", "health.insurance", "Polis en overzicht van zorgkosten en eigen risico."),
        O("Privé", "WOZ-beschikking woning", "home.woz"),
        O("Privé", "Jaaropgave hypotheek", "home.mortgage-statement"),
        O("Uren en kilometers", "Urenregistratie {year}", "zzp.hours", "Voor het urencriterium (1.225 uur)."),
        O("Uren en kilometers", "Overzicht zakelijke kilometers {year}", "zzp.mileage"),
        O("Kosten", "Overzicht zakelijke kosten", "business.costs", "Bijvoorbeeld auto, telefoon en werkruimte."),
    ];

    /// <summary>
    /// Templates SeedAsync writes to the database, each matched to its row by Key through the
    /// BuiltInKey column, and added in this order. Items sharing a key across templates, such as
    /// home.woz or bank.statements, are merged by Combine.
    /// </summary>
    public static readonly IReadOnlyList<BuiltIn> BuiltIns =
    [
        new("new-client", "Nieuwe klant",
            "Alles wat een nieuwe klant eenmalig aanlevert: identiteit, onderneming, bank en de laatste aangiften en jaarstukken.",
            RequestPeriodKind.None, 14, new RequestClientTypes(),
            [
                I("Identiteit", "Kopie geldig identiteitsbewijs van eigenaren en bestuurders", "identity.owners",
                    "Paspoort of ID-kaart, voor- en achterkant. Het burgerservicenummer maken wij automatisch zwart; zelf afschermen hoeft niet."),
                O("Identiteit", "Kopie identiteitsbewijs van uiteindelijk belanghebbenden (UBO's)", "identity.ubo",
                    "Iedereen met meer dan 25% van de aandelen of zeggenschap. Burgerservicenummer afschermen."),
                O("Identiteit", "Kopie identiteitsbewijs van de fiscale partner", "identity.partner", "Burgerservicenummer afschermen."),
                O("Gezin", "Geboortedatums van partner en kinderen", "family.details", "Naam en geboortedatum; een burgerservicenummer is niet nodig."),
                O("Onderneming", "Recent uittreksel van de Kamer van Koophandel", "kvk.extract", "Niet ouder dan 6 maanden; alleen voor ondernemingen."),
                O("Onderneming", "Overzicht van aandeelhouders en eventuele holdings", "company.ubo-structure"),
                I("Bank", "Bewijs van de bankrekening", "bank.account-proof", "Een afschrift of screenshot met IBAN en tenaamstelling."),
                I("Belastingen", "Vorige belastingaangifte, indien nodig", "other.previous-return"),
                I("Belastingen", "Laatst ontvangen aanslagen en beschikkingen", "tax.assessments",
                    "Inkomstenbelasting, vennootschapsbelasting, btw en toeslagen."),
                O("Jaarstukken", "Jaarrekening vorig jaar", "annual.previous", "Alleen als wij die niet hebben opgesteld."),
                I("Opdracht", "Getekende opdrachtbevestiging", "engagement.letter"),
                I("Opdracht", "Machtiging voor de Belastingdienst", "engagement.authorisation",
                    "Bijvoorbeeld via het machtigingsregister of de intermediairmachtiging."),
            ]),
        new("annual-accounts-bv", "Jaarrekening opstellen – BV/NV", "Alles voor het opstellen van de jaarrekening van een BV of NV.",
            RequestPeriodKind.Year, 42,
            new RequestClientTypes
            {
                LegalForms = [LegalForm.PrivateLimitedCompany, LegalForm.PublicLimitedCompany, LegalForm.EuropeanCompany],
            },
            [
                .. AnnualCore(),
                I("Vennootschap", "Rekening-courant met de directeur-grootaandeelhouder {year}", "company.current-account"),
                O("Vennootschap", "Notulen en aandeelhoudersbesluiten {year}", "company.minutes"),
            ]),
        new("sole-proprietorship", "Jaarrekening opstellen – eenmanszaak/zzp",
            "Alles voor het opstellen van de jaarrekening van een eenmanszaak of zzp'er.",
            RequestPeriodKind.Year, 28,
            new RequestClientTypes { LegalForms = [LegalForm.SoleProprietorship], Zzp = true },
            [.. AnnualCore(), .. OwnerPrivate]),
        new("annual-accounts-partnership", "Jaarrekening opstellen – vof/cv/maatschap",
            "Alles voor het opstellen van de jaarrekening van een vof, cv of maatschap.",
            RequestPeriodKind.Year, 35,
            new RequestClientTypes { LegalForms = Partnerships.ToList() },
            [
                .. AnnualCore(),
                .. OwnerPrivate,
                O("Vennootschap", "Gewijzigde vennootschapsakte of afspraken over de winstverdeling", "company.profit-split"),
            ]),
        new("ib-private", "Aangifte inkomstenbelasting – particulier",
            "Alles voor de aangifte inkomstenbelasting van een particuliere klant.",
            RequestPeriodKind.Year, 28,
            new RequestClientTypes { LegalForms = [LegalForm.PrivateIndividual] },
            [
                I("Inkomen", "Jaaropgaven werkgever, pensioen of uitkering", "income.annual-statement"),
                I("Inkomen", "Gegevens over overige inkomsten en alimentatie", "income.other"),
                I("Woning", "WOZ-beschikking", "home.woz"),
                I("Woning", "Jaaropgave hypotheek", "home.mortgage-statement"),
                I("Woning", "Notarisafrekening bij aankoop of verkoop", "home.notary-settlement"),
                I("Vermogen", "Jaaroverzichten betaal- en spaarrekeningen", "assets.bank"),
                I("Vermogen", "Beleggings- en crypto-overzichten", "assets.investments"),
                I("Vermogen", "Overzichten van leningen en schulden", "assets.debts"),
                I("Aftrekposten", "Bewijzen van aftrekbare giften", "deductions.gifts"),
                I("Aftrekposten", "Bewijzen van relevante zorgkosten", "deductions.healthcare"),
                I("Aftrekposten", "Gegevens over lijfrente en alimentatie", "deductions.annuity-alimony"),
                I("Overige gegevens", "Vorige belastingaangifte, indien nodig", "other.previous-return"),
                I("Overige gegevens", "Voorlopige belastingaanslagen", "other.provisional-assessments"),
                I("Overige gegevens", "Relevante wijzigingen in de persoonlijke situatie", "other.personal-changes"),
            ]),
        new("vat-quarter", "Btw per kwartaal", "De stukken voor de btw-aangifte van een kwartaal.",
            RequestPeriodKind.Quarter, 14,
            new RequestClientTypes
            {
                LegalForms =
                [
                    LegalForm.SoleProprietorship, LegalForm.GeneralPartnership, LegalForm.PrivateLimitedCompany,
                    LegalForm.PublicLimitedCompany, LegalForm.LimitedPartnership, LegalForm.ProfessionalPartnership,
                    LegalForm.EuropeanCompany, LegalForm.Rederij, LegalForm.EESV,
                ],
                Zzp = true,
            },
            [
                I("Btw {period}", "Verkoopfacturen {period}", "sales.invoices"),
                I("Btw {period}", "Inkoopfacturen en bonnen {period}", "purchases.invoices"),
                I("Btw {period}", "Bankafschriften {period}", "bank.statements"),
                O("Btw {period}", "Overige btw-stukken {period}", "vat.other", "Bijvoorbeeld invoer, leveringen binnen de EU of een kasboek."),
            ]),
        new("employer", "Loonadministratie / werkgever", "De maandelijkse gegevens voor de loonadministratie.",
            RequestPeriodKind.Month, 7, new RequestClientTypes { Employer = true },
            [
                I("Loonadministratie", "Loonmutaties {period}", "payroll.changes", "Nieuwe medewerkers, uit dienst, wijzigingen in uren of loon."),
                I("Loonadministratie", "Nieuwe arbeidsovereenkomsten", "payroll.contracts"),
                O("Loonadministratie", "Loonheffingsverklaring en kopie identiteitsbewijs van nieuwe medewerkers", "payroll.new-employee"),
                I("Loonadministratie", "Loonheffingsoverzichten {period}", "payroll.wage-tax"),
                I("Declaraties", "Declaraties {period}", "payroll.expense-claims"),
            ]),
        new("landlord", "Verhuur", "De gegevens over verhuurd vastgoed.",
            RequestPeriodKind.Year, 28, new RequestClientTypes { Landlord = true },
            [
                I("Verhuur", "Huurcontracten", "rental.contracts"),
                I("Verhuur", "Overzicht huurinkomsten {year}", "rental.income"),
                I("Verhuur", "Onderhoudskosten {year}", "rental.maintenance"),
                O("Verhuur", "Afrekening servicekosten {year}", "rental.service-costs"),
                I("Financiering en waarde", "Hypotheekgegevens {year}", "rental.mortgage"),
                I("Financiering en waarde", "WOZ-beschikkingen {year}", "rental.woz"),
            ]),
    ];

    /// <summary>
    /// Keys an earlier version already seeded. A seeded database missing one of these rows does not
    /// get it back, so a removed row stays removed; the check needs only SeededKey, because any
    /// seeded database is at least version 1.
    /// </summary>
    private static readonly HashSet<string> Version1Keys =
        new() { "ib-private", "zzp", "sole-proprietorship", "annual-accounts-bv", "employer", "landlord", "vat-quarter" };

    /// <summary>
    /// Keys present by version 2, consulted only when the stored version is 2 or more. It covers
    /// every current built-in, so a version-2 database gains no rows and only has system rows
    /// refreshed and retired keys deactivated.
    /// </summary>
    private static readonly HashSet<string> Version2Keys =
        new()
        {
            "new-client", "annual-accounts-bv", "sole-proprietorship", "annual-accounts-partnership", "ib-private",
            "vat-quarter", "employer", "landlord",
        };

    public const int MaxItems = 30;

    /// <summary>
    /// Brings built-in templates up to BuiltInVersion. Every change is queued on the context and
    /// written by the single SaveChangesAsync at the end, so the version setting is saved together
    /// with the template rows.
    /// </summary>
    public static async Task SeedAsync(AppDbContext db, DateTimeOffset now, CancellationToken ct = default)
    {
        var seeded = await db.Settings.AnyAsync(s => s.Key == SeededKey, ct);
        // SingleOrDefaultAsync throws if more than one settings row has this key.
        var versionRow = await db.Settings.SingleOrDefaultAsync(s => s.Key == VersionKey, ct);
        // An absent or unparsable version counts as 1 when SeededKey exists and 0 otherwise.
        // Example: a seeded flag without a version row gives 1, so the Version1Keys skip applies
        // below but the Version2Keys one does not.
        var version = int.TryParse(versionRow?.Value, out var v) ? v : seeded ? 1 : 0;
        if (version >= BuiltInVersion) return;
        // Loaded once and searched in memory per built-in; inactive rows are included, so a
        // deactivated built-in is found rather than added a second time.
        var existing = await db.DocumentRequestTemplates.Where(t => t.BuiltInKey != null).ToListAsync(ct);
        foreach (var builtIn in BuiltIns)
        {
            var row = existing.FirstOrDefault(t => t.BuiltInKey == builtIn.Key);
            if (row is null)
            {
                // Example: on a seeded version-1 database, a missing new-client row is added
                // because its key is in neither set that applies, while a missing landlord row is
                // skipped. An unseeded database gets every built-in.
                if (seeded && (Version1Keys.Contains(builtIn.Key) || version >= 2 && Version2Keys.Contains(builtIn.Key)))
                    continue;
                // New rows start active and owned by "system", which is what lets later versions
                // overwrite them.
                db.DocumentRequestTemplates.Add(new DocumentRequestTemplate
                {
                    Id = Guid.NewGuid(), Name = builtIn.Name, Description = builtIn.Description,
                    ItemsJson = ItemsToJson(builtIn.Items), DefaultDueDays = builtIn.DueDays, PeriodKind = builtIn.Period,
                    ClientTypesJson = builtIn.ClientTypes.ToJson(), BuiltInKey = builtIn.Key,
                    IsActive = true, CreatedAt = now, UpdatedAt = now, UpdatedByName = "system",
                });
            }
            else if (row.UpdatedByName == "system")
            {
                // Only rows still marked as updated by "system" are overwritten; a row saved under
                // another name keeps its content. IsActive, CreatedAt and UpdatedByName are left
                // alone, so a deactivated built-in stays inactive.
                row.Name = builtIn.Name;
                row.Description = builtIn.Description;
                row.ItemsJson = ItemsToJson(builtIn.Items);
                row.DefaultDueDays = builtIn.DueDays;
                row.PeriodKind = builtIn.Period;
                row.ClientTypesJson = builtIn.ClientTypes.ToJson();
                row.UpdatedAt = now;
            }
        }
        // The null-forgiving operator holds because existing was filtered on BuiltInKey != null.
        // Retired rows are deactivated, not deleted, and only while still system-owned.
        foreach (var t in existing.Where(t => RetiredKeys.Contains(t.BuiltInKey!) && t.UpdatedByName == "system"))
        {
            t.IsActive = false;
            t.UpdatedAt = now;
        }
        // Added once; SeedAsync reads only the presence of this row, not its value.
        if (!seeded)
            db.Settings.Add(new Setting { Key = SeededKey, Value = "1", UpdatedAt = now });
        // Records BuiltInVersion, updating the row in place when it exists, so the next call
        // returns early.
        if (versionRow is null)
            db.Settings.Add(new Setting { Key = VersionKey, Value = BuiltInVersion.ToString(CultureInfo.InvariantCulture), UpdatedAt = now });
        else
        {
            versionRow.Value = BuiltInVersion.ToString(CultureInfo.InvariantCulture);
            versionRow.UpdatedAt = now;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Reads a template's ItemsJson; malformed JSON or a JSON null yields an empty list instead of
    /// an exception.
    /// </summary>
    public static List<RequestTemplateItem> Items(DocumentRequestTemplate t)
    {
        try { return JsonSerializer.Deserialize<List<RequestTemplateItem>>(t.ItemsJson) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Serialises as a JSON array in the given order, the shape Items reads back.
    /// </summary>
    public static string ItemsToJson(IEnumerable<RequestTemplateItem> items) => JsonSerializer.Serialize(items.ToList());

    /// <summary>
    /// Parses ClientTypesJson, the column SeedAsync fills from RequestClientTypes.ToJson.
    /// </summary>
    public static RequestClientTypes ClientTypes(DocumentRequestTemplate t) => RequestClientTypes.Parse(t.ClientTypesJson);

    /// <summary>
    /// Parses the text form written by ToText: each non-empty line is a '#' heading or an item
    /// 'title | description | key | optional'. Example: 'Kasboek {year} | Contant | business.cash |
    /// optioneel' under '# Administratie' gives that section, title and description, key
    /// business.cash and Optional true.
    /// </summary>
    public static List<RequestTemplateItem> ParseText(string? text)
    {
        var items = new List<RequestTemplateItem>();
        string? section = null;
        // Splitting on the newline alone also handles Windows line endings, because Plain then
        // drops each trailing carriage return.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            // Plain removes every control character, so a tab inside a line disappears rather than
            // becoming a space.
            var line = Plain(raw).Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith('#'))
            {
                var heading = Cut(line.TrimStart('#').Trim(), 100);
                // A heading empty after trimming, such as a lone '#', clears the section, so the
                // items after it have none.
                section = heading is { Length: > 0 } ? heading : null;
                continue;
            }

            // A title cannot contain '|', since the first '|' ends it; fields after the fourth are
            // ignored.
            var parts = line.Split('|');
            var title = Cut(parts[0].Trim(), 200);
            // A line with an empty title, such as '| only a description', is skipped entirely.
            if (title.Length == 0) continue;
            var description = parts.Length > 1 && parts[1].Trim() is { Length: > 0 } d ? Cut(d, 1000) : null;
            // An invalid key, such as one with an underscore or a space, becomes null instead of
            // rejecting the line.
            var key = parts.Length > 2 ? NormalizeKey(parts[2]) : null;
            // Any other text, or no fourth field at all, leaves the item required.
            var optional = parts.Length > 3 && OptionalWords.Contains(parts[3].Trim().ToLowerInvariant());
            items.Add(new RequestTemplateItem(section, title, description, key, optional));
        }
        return items;
    }

    /// <summary>
    /// Writes items in the format ParseText reads, so a template can be edited as text and parsed
    /// back. Fields are written up to the last one in use, with empty ones in between: a keyed item
    /// without a description becomes 'Title |  | key'.
    /// </summary>
    public static string ToText(IEnumerable<RequestTemplateItem> items)
    {
        var lines = new List<string>();
        string? previousSection = null;
        foreach (var item in items)
        {
            // A heading is written only when the section changes, so consecutive items share it;
            // after the first group a blank line separates groups.
            if (item.Section != previousSection)
            {
                if (lines.Count > 0) lines.Add("");
                previousSection = item.Section;
                if (previousSection != null) lines.Add("# " + previousSection);
            }
            var line = item.Title;
            // Concatenating a null Description adds nothing, leaving an empty field that ParseText
            // reads back as null.
            if (item.Description != null || item.Key != null || item.Optional) line += " | " + item.Description;
            if (item.Key != null || item.Optional) line += " | " + item.Key;
            if (item.Optional) line += " | " + OptionalWord;
            lines.Add(line);
        }
        return string.Join("\n", lines);
    }

    public const string OptionalWord = "optional";
    /// <summary>
    /// Words that mark an item optional, compared ignoring case; ToText always writes OptionalWord.
    /// </summary>
    private static readonly HashSet<string> OptionalWords = new(StringComparer.OrdinalIgnoreCase) { OptionalWord, "optioneel", "?" };

    /// <summary>
    /// Returns the key trimmed and lowercased, or null unless it is 1 to 100 characters of
    /// lowercase letters, digits, dots and hyphens starting with a letter or digit. Example: '
    /// Bank.Statements ' gives bank.statements, while '.bank' and 'bank_x' give null.
    /// </summary>
    public static string? NormalizeKey(string? key)
    {
        var clean = (key ?? "").Trim().ToLowerInvariant();
        return clean.Length is > 0 and <= 100 && KeyPattern().IsMatch(clean) ? clean : null;
    }

    /// <summary>
    /// Matches lowercase ASCII only, so it is applied after ToLowerInvariant; the regex source
    /// generator builds it at compile time.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9.-]*$")]
    private static partial Regex KeyPattern();

    // Sanitising is deliberately lenient: a pasted list is never rejected, only cut down to what fits.
    private static string Cut(string value, int max) => value.Length <= max ? value : value[..max];

    /// <summary>
    /// Removes control characters, including carriage returns and tabs, without putting anything in
    /// their place.
    /// </summary>
    private static string Plain(string value) => new(value.Where(c => !char.IsControl(c)).ToArray());

    /// <summary>
    /// Renders the template for a specific client. Items whose title renders empty are dropped.
    /// </summary>
    public static List<DocumentRequestItem> Fill(IEnumerable<RequestTemplateItem> items, RequestPeriod? period, string? language, DateOnly today)
    {
        // Any language starting with en, such as en-GB, selects English; null or any other code
        // keeps the Dutch text.
        var english = language is not null && language.StartsWith("en", StringComparison.OrdinalIgnoreCase);
        // Translation runs before RequestPeriod.Fill, so the English lookup receives the text with
        // its placeholders still in it.
        string Text(string value) => RequestPeriod.Fill(english ? TemplateTranslations.English(value) : value, period, language, today);
        return items.Select(i =>
        {
            var description = i.Description is null ? null : Text(i.Description);
            if (i.Optional)
            {
                // The note is picked by language here. With no description it stands alone;
                // otherwise it follows the description after a space.
                var note = english ? "Only if this applies to you." : "Alleen als dit voor u van toepassing is.";
                description = description is null ? note : description + " " + note;
            }
            // The 1000-character cap applies after the note is added, so a long description can
            // lose the end of the note. The key is carried over unrendered; Distinct compares it.
            return new DocumentRequestItem(Text(i.Title), description is { Length: > 1000 } d
                ? d[..1000] : description, i.Section is null ? null : Text(i.Section), i.Key);
        }).Where(i => i.Title.Length > 0).ToList();
    }

    /// <summary>
    /// Merges templates for a case with several, keeping the first occurrence of every requirement. Items that
    /// carry a stable key win over everything sharing that key, so a certificate a client sends once is never
    /// asked for twice under two different headings. Items without a key stay apart from each other.
    /// </summary>
    public static List<RequestTemplateItem> Combine(IEnumerable<IEnumerable<RequestTemplateItem>> templates)
    {
        // Collects items in the order first seen across all templates.
        var combined = new List<RequestTemplateItem>();
        foreach (var item in templates.SelectMany(t => t))
        {
            // A keyed item matches only the exact same key. A keyless item matches another keyless
            // item whose trimmed title is equal ignoring case, so two keyless items named alike
            // merge. A keyed and a keyless item never match.
            var existing = combined.FindIndex(r => item.Key is null
                ? r is { Key: null } && string.Equals(r.Title.Trim(), item.Title.Trim(), StringComparison.OrdinalIgnoreCase)
                : r.Key == item.Key);
            // The first occurrence keeps its section, title and description; later matches can
            // change only Optional. Example: sole-proprietorship then ib-private gives one
            // home.woz item under Privé with the owner-private title, made required by the
            // ib-private copy.
            if (existing < 0)
            {
                combined.Add(item);
                continue;
            }
            // One required occurrence makes the shared requirement required; never the other way round.
            if (combined[existing].Optional && !item.Optional)
                combined[existing] = combined[existing] with { Optional = false };
        }
        // Keep each heading once, in the order its first item appears, so merged lists read as one checklist.
        var order = combined.Select(r => r.Section).Distinct().ToList();
        // Groups by section in order of first appearance and keeps the original order within each
        // group through the index captured before sorting. Example: A:x, B:y, A:z becomes A:x,
        // A:z, B:y. Items without a section form their own group, since List.IndexOf also finds
        // null.
        return combined
            .Select((r, i) => new { r, i })
            .OrderBy(x => order.IndexOf(x.r.Section))
            .ThenBy(x => x.i)
            .Select(x => x.r)
            .ToList();
    }

    /// <summary>Removes items whose key already occurred, keeping the first occurrence order.</summary>
    public static List<DocumentRequestItem> Distinct(IEnumerable<DocumentRequestItem> items)
    {
        // Ordinal comparison, so keys differing only in case count as different; keyless items are
        // all kept.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        return items.Where(i => i.Key is null || keys.Add(i.Key)).ToList();
    }

    /// <summary>The title shown to the client, with the period filled in.</summary>
    public static string RequestTitle(DocumentRequestTemplate t, RequestPeriod? period, string? language, DateOnly today)
    {
        // English is chosen by the same en-prefix test as Fill, with the name translated before
        // the period is filled.
        var title = RequestPeriod.Fill(
            language is not null && language.StartsWith("en", StringComparison.OrdinalIgnoreCase)
                ? TemplateTranslations.English(t.Name) : t.Name, period, language, today);
        // A title without a placeholder still names the period, so one template serves every month.
        if (period is { } p && !t.Name.Contains('{')) title += " " + p.Label(language);
        // The placeholder test just above checks the stored name, not the translated one. The cut
        // to 200 characters comes after the period label is appended.
        return title.Length > 200 ? title[..200] : title;
    }

    /// <summary>
    /// One built-in template; SeedAsync stores Key as BuiltInKey and DueDays as DefaultDueDays.
    /// </summary>
    public sealed record BuiltIn(string Key, string Name, string Description, RequestPeriodKind Period, int DueDays,
        RequestClientTypes ClientTypes, RequestTemplateItem[] Items);
}
