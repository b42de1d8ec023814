/*
 * Builds the mail field values behind the tags, one snapshot per recipient, keyed by the
 * recipient's email address. Branding is loaded once, then persons and customers are each fetched
 * in one batched query by their distinct ids and looked up per recipient. The office fields are
 * always filled, person fields only when a linked person is found, and customer fields only when
 * the customer is found. Keys compare ordinally, so they are case-sensitive, and a repeated email
 * keeps the values of its last recipient.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Localization;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Mailings;

// De mail-velden achter de {{tags}} — samengesteld per ontvanger.
//
// Drie bronnen:
//  - Branding: het advieskantoor zelf (bedrijfsnaam, telefoon, weergave).
//  - Persoon: aanhef en naam — alleen gevuld
//    wanneer aan een persoon uit de tabel is gekoppeld.
//  - Klant: e-mail van de adviseur, juridische naam, rechtsvorm, KvK en het adres.
public class MailingValues
{
    private readonly AppDbContext db;
    private readonly BrandingCache branding;
    private readonly TranslationTable translations;

    public MailingValues(AppDbContext db, BrandingCache branding, TranslationTable translations)
    {
        this.db = db;
        this.branding = branding;
        this.translations = translations;
    }

    public async Task<Dictionary<string, MailingValueSnapshot>> ForAsync(IReadOnlyCollection<MailingAddressee> recipients, CancellationToken ct = default)
    {
        var b = await branding.GetAsync(ct);
        var s = b.Settings;

        // Only recipients with a person id take part, and Distinct keeps the id list in the query
        // short; ids with no matching row simply get no map entry.
        var personIds = recipients.Where(r => r.PersonId is not null).Select(r => r.PersonId!.Value).Distinct().ToList();
        var persons = await db.Persons.AsNoTracking()
            .Where(p => personIds.Contains(p.Id))
            .Select(p => new { p.Id, p.FirstName, p.CallName, p.NamePrefix, p.LastName, p.DisplayName, p.Gender })
            .ToListAsync(ct);
        var personMap = persons.ToDictionary(p => p.Id);

        var customerIds = recipients.Select(r => r.CustomerId).Distinct().ToList();
        // Every profile field is guarded by a null check, so a customer without a profile still
        // loads, with null fields and LegalForm.Unknown.
        var customers = await db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .Select(c => new
            {
                c.Id,
                ManagerEmail = c.AccountManager.Email,
                LegalName = c.Profile != null ? c.Profile.LegalName : null,
                Form = c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown,
                Kvk = c.Profile != null ? c.Profile.KvkNumber : null,
                Street = c.Profile != null ? c.Profile.Street : null,
                HouseNumber = c.Profile != null ? c.Profile.HouseNumber : null,
                Postcode = c.Profile != null ? c.Profile.Postcode : null,
                City = c.Profile != null ? c.Profile.City : null,
            })
            .ToListAsync(ct);
        var customerMap = customers.ToDictionary(c => c.Id);

        // Two localizers let the same legal form name resolve to both its Dutch and its English
        // text.
        var nl = new JsonStringLocalizer(translations, Languages.DutchCulture);
        var en = new JsonStringLocalizer(translations, Languages.EnglishCulture);
        // A blank company name falls back to the portal name.
        var office = string.IsNullOrWhiteSpace(s.CompanyName) ? s.PortalName : s.CompanyName;

        var result = new Dictionary<string, MailingValueSnapshot>(StringComparer.Ordinal);
        foreach (var r in recipients)
        {
            var v = new MailingValueSnapshot
            {
                OfficeName = office,
                OfficePhone = Blank(s.Phone),
            };

            // Name fields stay unset unless the recipient has a person id and that person was
            // actually loaded.
            if (r.PersonId is { } pid && personMap.TryGetValue(pid, out var p))
            {
                v.Gender = p.Gender;
                // The call name wins over the first name; a call name of "  " becomes null, so the
                // first name is used instead.
                v.FirstName = Blank(p.CallName) ?? Blank(p.FirstName);
                v.NamePrefix = Blank(p.NamePrefix);
                v.LastName = Blank(p.LastName);
                v.FullName = Blank(p.DisplayName);
            }

            if (customerMap.TryGetValue(r.CustomerId, out var c))
            {
                v.AdvisorEmail = Blank(c.ManagerEmail);
                // Via een partner worden geen bedrijfsgegevens gevuld.
                if (!r.ViaPartner)
                {
                    v.RegisteredName = Blank(c.LegalName);
                    // An unknown legal form leaves both legal form fields unset.
                    if (c.Form != LegalForm.Unknown)
                    {
                        v.LegalFormNl = nl[LegalForms.Name(c.Form)].Value;
                        v.LegalFormEn = en[LegalForms.Name(c.Form)].Value;
                    }
                    v.KvkNumber = Blank(c.Kvk);
                    // Blank parts are dropped and the rest are trimmed, e.g. street "Dorpsstraat"
                    // with house number " 12 " gives "Dorpsstraat 12".
                    var streetLine = string.Join(" ", new[] { c.Street, c.HouseNumber }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));
                    var cityLine = string.Join(" ", new[] { c.Postcode, c.City }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));
                    // Empty lines are skipped, so a street line with no city line gives just
                    // "Dorpsstraat 12", and when every part is blank the empty result becomes
                    // null.
                    v.Address = Blank(string.Join(", ", new[] { streetLine, cityLine }.Where(x => x.Length > 0)));
                    v.City = Blank(c.City);
                }
            }

            result[r.Email] = v;
        }

        return result;
    }

    /// <summary>
    /// Turns null, empty or whitespace into null and trims anything else, so unset fields are
    /// consistently null.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
