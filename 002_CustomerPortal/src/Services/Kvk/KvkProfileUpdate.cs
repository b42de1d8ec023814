using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Localization;

namespace CustomerPortal.Services.Kvk;

/// <summary>
/// Compares a register answer with a stored profile and writes only the ticked fields; the answer
/// travels between steps as a time-limited token bound to one customer.
/// </summary>
public class KvkProfileUpdate
{
    private readonly AppDbContext db;
    private readonly KvkApi api;
    private readonly SbiActivities sbi;
    private readonly AuditLog audit;
    private readonly Notifier notifier;
    private readonly IDataProtectionProvider protection;
    private readonly IStringLocalizer<SharedResource> L;
    private readonly CompanyDataService companyData;
    public const string AppliedEvent = "customer.kvk_applied";

    public const string KvkField = "kvk";
    public const string LegalNameField = "legalName";
    public const string LegalFormField = "legalForm";
    public const string AddressField = "address";
    public const string FoundedOnField = "foundedOn";
    public const string SbiField = "sbi";
    public const string WebsiteField = "website";
    /// <summary>The reference for locations; not one of the fields above.</summary>
    public const string LocationsField = "locations";

    public static readonly IReadOnlyList<string> Fields =
    [
        KvkField, LegalNameField, LegalFormField, AddressField, FoundedOnField, SbiField, WebsiteField,
    ];

    /// <summary>Long enough to tick a box; short enough that an old answer cannot be replayed.</summary>
    private static readonly TimeSpan SealedFor = TimeSpan.FromMinutes(30);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public KvkProfileUpdate(AppDbContext db, KvkApi api, SbiActivities sbi, AuditLog audit, Notifier notifier,
        IDataProtectionProvider protection, IStringLocalizer<SharedResource> L, CompanyDataService companyData)
    {
        this.db = db;
        this.api = api;
        this.sbi = sbi;
        this.audit = audit;
        this.notifier = notifier;
        this.protection = protection;
        this.L = L;
        this.companyData = companyData;
    }

    /// <summary>
    /// The purpose string isolates these tokens: a token protected under any other purpose fails to
    /// unprotect here, so changing this string voids every preview already handed out.
    /// </summary>
    private ITimeLimitedDataProtector Protector =>
        protection.CreateProtector("CustomerPortal.KvkPreview.v1").ToTimeLimitedDataProtector();

    /// <summary>
    /// The comparison, without writing anything. Called again when a checkbox is ticked, so a form
    /// without JavaScript still gets a preview of each combination in turn.
    /// </summary>
    public async Task<(KvkPreview? Preview, string? Error)> PreviewAsync(
        Guid customerId, string kvkNumber, CancellationToken ct = default)
    {
        KvkResult<KvkCompany> result = await api.GetBasisprofielAsync(kvkNumber, ct);
        if (!result.Ok)
            return (null, KvkApi.Message(result.Problem));

        KvkEnvironment environment = (await api.SettingsAsync(ct)).Environment;
        // The seal binds customer, environment and company, so a later step can neither swap in a
        // different register answer nor reuse another customer's preview.
        string sealedAnswer = Protector.Protect(
            JsonSerializer.Serialize(new Sealed(customerId, environment, result.Value), Json), SealedFor);

        return (await CompareAsync(customerId, result.Value, environment, sealedAnswer, ct), null);
    }

    /// <summary>
    /// What a sealed answer would change, against the profile as it stands. Every colleague's own
    /// diff, so it is built from nothing but the company, the profile as it stands, and the
    /// holdings — never from a "pending" row on the side.
    /// </summary>
    public async Task<KvkPreview> CompareAsync(Guid customerId, KvkCompany company,
        KvkEnvironment environment, string sealedAnswer, CancellationToken ct = default)
    {
        Customer customer = await db.Customers.AsNoTracking()
            .Include(c => c.Profile).SingleAsync(c => c.Id == customerId, ct);
        CompanyProfile profile = customer.Profile ?? new CompanyProfile { CustomerId = customerId };

        List<CompanySbiActivity> holdings = await sbi.GetAsync(customerId, ct);
        var changes = new List<KvkFieldChange>();

        void add(string key, string label, string? current, string? proposed, bool same)
        {
            // A blank proposal adds no row at all; the register saying nothing never offers to
            // erase what is stored.
            if (string.IsNullOrWhiteSpace(proposed)) return;
            // A row is ticked by default only when it fills an empty field; overwriting a stored
            // value always waits for a deliberate tick.
            changes.Add(new KvkFieldChange(key, label,
                string.IsNullOrWhiteSpace(current) ? null : current, proposed, same,
                Suggested: !same && string.IsNullOrWhiteSpace(current)));
        }

        add(KvkField, "KvK number", profile.KvkNumber, company.KvkNumber,
            profile.KvkNumber == company.KvkNumber);

        // The statutory name, or — under no statutory juridical form — the only name there is.
        string? legalName = ProposedLegalName(company);
        // The match ignores case and surrounding spaces, so "Acme BV " against "ACME BV" is shown
        // as the same.
        add(LegalNameField, "Registered name", profile.LegalName, legalName,
            legalName is not null && string.Equals(
                (profile.LegalName ?? "").Trim(), legalName.Trim(), StringComparison.OrdinalIgnoreCase));

        if (company.LegalForm is { } legalForm)
            add(LegalFormField, "Legal form",
                profile.LegalForm is LegalForm.Unknown ? null : L[LegalForms.Name(profile.LegalForm)].Value,
                L[LegalForms.Name(legalForm)].Value + (company.LegalFormText is null
                    ? "" : $" ({company.ExtendedLegalFormText ?? company.LegalFormText})"),
                profile.LegalForm == legalForm);

        // An address with neither street nor city has nothing worth proposing, and the same test
        // guards the write below.
        if (company.Address is { } address && (address.Street is not null || address.City is not null))
        {
            string? registered = AddressText(profile.Street, profile.HouseNumber,
                profile.Postcode, profile.City, profile.Country);
            string? proposed = AddressText(address.Street, address.HouseNumber,
                address.Postcode, address.City, address.Country);
            add(AddressField, "Address", registered, proposed,
                string.Equals(registered, proposed, StringComparison.OrdinalIgnoreCase));
        }

        if (company.FoundedOn is { } foundedOn)
            add(FoundedOnField, "Founded on",
                profile.FoundedOn?.ToString("d MMMM yyyy", L.FormatCulture()),
                foundedOn.ToString("d MMMM yyyy", L.FormatCulture()),
                profile.FoundedOn == foundedOn);

        // No activities from the register means no row, so existing holdings are never proposed
        // for removal.
        if (company.Activities.Count > 0)
        {
            // Old and new through the same describer, so "same as before" is compared as typed —
            // never as "what we say we knew yesterday", which would mark every refresh a change.
            string current = SbiCodes.Describe(holdings.Select(a => new SbiEntry(a.Code, a.Description, a.IsMain)));
            string proposed = SbiCodes.Describe(company.Activities);
            add(SbiField, "SBI activities",
                current.Length == 0 ? null : ShowSbi(current), ShowSbi(proposed), current == proposed);
        }

        if (company.Websites.FirstOrDefault() is { } site)
        {
            string qualified = WithScheme(site);
            add(WebsiteField, "Website", profile.Website, qualified,
                string.Equals(Bare(profile.Website), Bare(qualified), StringComparison.OrdinalIgnoreCase));
        }

        return new KvkPreview(company, environment, changes, sealedAnswer);
    }

    /// <summary>
    /// Falls back to the trade name when there is no statutory name; preview and apply both use
    /// this, so they agree.
    /// </summary>
    private static string? ProposedLegalName(KvkCompany company) => company.StatutoryName ?? company.Name;

    // The stars are the sheet's own; on a page someone reads, what was typed for them is the meaning.
    private static string ShowSbi(string described) => described.Replace(" (*)", " ★");

    /// <summary>One answer from a sealed preview back, re-rendered against a changed selection.</summary>
    public async Task<KvkPreview?> ReopenAsync(Guid customerId, string sealedAnswer, CancellationToken ct = default)
    {
        Sealed? token = Unseal(customerId, sealedAnswer);
        return token is null ? null : await CompareAsync(customerId, token.Company, token.Environment, sealedAnswer, ct);
    }

    /// <summary>
    /// Writes the fields that were ticked, through the same paths as a typed edit — the register,
    /// the SBI holdings, the audit log, the colleagues who asked to be told — and names what it
    /// wrote without showing anything. The caller navigates straight back to where the editor came
    /// from: a moment of connectedness, not a screen about KvK.
    /// </summary>
    public async Task<List<string>> ApplyAsync(
        Guid customerId, string sealedAnswer, IReadOnlyCollection<string> selected,
        ProfileActor actor, CancellationToken ct = default)
    {
        // An expired, tampered or foreign token stops the whole apply before anything is read or
        // written.
        Sealed token = Unseal(customerId, sealedAnswer)
            ?? throw new KvkProfileUpdateExpired();
        KvkCompany company = token.Company;
        bool IsTicked(string key) => selected.Contains(key);

        // The ticked fields go through the same company edit as a typed change: checked, recorded,
        // audited and told to the colleagues in one go.
        var edit = await companyData.BeginAsync(customerId, actor, "kvk", ct)
            ?? throw new InvalidOperationException("No such company.");
        var profile = edit.Profile ?? new CompanyProfile { CustomerId = customerId };
        var written = new List<string>();

        // Each field is written only when ticked, present in the register and different from what
        // is stored, so ticking an unchanged field writes and audits nothing.
        void Write(string tick, string field, string label, string? current, string? value)
        {
            if (!IsTicked(tick) || string.IsNullOrWhiteSpace(value) || string.Equals(current?.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase))
                return;
            if (companyData.Set(edit, field, value, false) is null) written.Add(label);
        }

        Write(KvkField, CompanyFields.KvkNumber, "KvK number", profile.KvkNumber, company.KvkNumber);
        Write(LegalNameField, CompanyFields.LegalName, "Registered name", profile.LegalName, ProposedLegalName(company));
        if (company.LegalForm is { } legalForm && profile.LegalForm != legalForm)
            Write(LegalFormField, CompanyFields.LegalForm, "Legal form", null, legalForm.ToString());
        // The address is patched with the parts the register has, and nothing it does not.
        if (IsTicked(AddressField) && company.Address is { } address && (address.Street is not null || address.City is not null))
        {
            foreach (var (key, current, value) in new[]
                     {
                         (CompanyFields.Country, profile.Country, address.Country), (CompanyFields.Street, profile.Street, address.Street),
                         (CompanyFields.HouseNumber, profile.HouseNumber, address.HouseNumber), (CompanyFields.Postcode, profile.Postcode, address.Postcode),
                         (CompanyFields.City, profile.City, address.City),
                     })
                if (!string.IsNullOrWhiteSpace(value) && value != current && companyData.Set(edit, key, value, false) is null && !written.Contains("Address"))
                    written.Add("Address");
        }
        if (company.FoundedOn is { } foundedOn && profile.FoundedOn != foundedOn)
            Write(FoundedOnField, CompanyFields.FoundedOn, "Founded on", null, foundedOn.ToString("yyyy-MM-dd"));
        if (company.Websites.FirstOrDefault() is { } site && !string.Equals(Bare(profile.Website), Bare(WithScheme(site)), StringComparison.OrdinalIgnoreCase))
            Write(WebsiteField, CompanyFields.Website, "Website", null, WithScheme(site));

        await companyData.CommitAsync(edit, new CompanyCommit { AuditEvent = AppliedEvent, AuditDetails = new { fields = written } }, ct);

        // The SBI activities are a list of their own, with their own audit and notice.
        if (IsTicked(SbiField) && company.Activities.Count > 0
            && await sbi.ReplaceAsync(customerId, company.Activities, "kvk", ct) is not null)
            written.Add("SBI activities");

        return written;
    }

    /// <summary>The number a sealed answer was given for — to name it in a letter, never shown alone.</summary>
    public string? NumberOf(Guid customerId, string sealedAnswer) => Unseal(customerId, sealedAnswer)?.Company.KvkNumber;

    private Sealed? Unseal(Guid customerId, string sealedAnswer)
    {
        // Null or empty input returns null before Unprotect is called.
        if (string.IsNullOrEmpty(sealedAnswer)) return null;
        try
        {
            var token = JsonSerializer.Deserialize<Sealed>(Protector.Unprotect(sealedAnswer), Json);
            // A valid token sealed for another customer is treated exactly like an expired one.
            return token is not null && token.CustomerId == customerId ? token : null;
        }
        // Expired, malformed, or sealed by another process that had a different key. "Check KvK
        // again" is the answer to all three; telling the difference would be telling someone about
        // our key material.
        catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// "NL" is left out as the implied country; any other country is appended, so a foreign address
    /// reads differently from a Dutch one with the same parts.
    /// </summary>
    public static string? AddressText(string? street, string? number, string? postcode, string? city, string? country)
    {
        string text = string.Join(" ",
            new[] { street, number, postcode, city, country is null or "NL" ? null : country }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
        // Null rather than an empty string, so an empty stored address shows as nothing and is not
        // "the same" as a missing one.
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// A bare domain is stored as https; a site already carrying http or https keeps its own
    /// scheme.
    /// </summary>
    private static string WithScheme(string site) =>
        site.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || site.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? site : "https://" + site;

    private static string? Bare(string? site) =>
        site?.Replace("https://", "", StringComparison.OrdinalIgnoreCase)
             .Replace("http://", "", StringComparison.OrdinalIgnoreCase)
             .TrimEnd('/');

    private sealed record Sealed(Guid CustomerId, KvkEnvironment Environment, KvkCompany Company);
}
