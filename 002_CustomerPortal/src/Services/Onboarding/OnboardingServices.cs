/*
 * Stores onboarding answers as JSON and builds the plain-text welcome, reminder and continue
 * emails. OnboardingAnswers.Parse turns stored JSON into an answers object and falls back to an
 * empty one, and ToJson writes it back with the same options. InvitationText and ContinueText each
 * build a greeting and intro, then call AppendMissing for the list of open items, add a button,
 * and finish through Ending. Ending adds the advisor and safety lines and the raw link. Names,
 * emails, section and row titles go through Plain, which removes control characters.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using CustomerPortal.Data;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Onboarding;

/// <summary>A child as asked for in onboarding: name and date of birth.</summary>
public sealed class ChildAnswer
{
    public string? FirstName { get; set; }
    public string? NamePrefix { get; set; }
    public string? LastName { get; set; }
    /// <summary>ISO date (yyyy-MM-dd)</summary>
    public string? DateOfBirth { get; set; }

    /// <summary>
    /// IsEmpty is computed, so it is kept out of the stored JSON. A child with only a NamePrefix
    /// still counts as empty.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(FirstName) && string.IsNullOrWhiteSpace(LastName) && string.IsNullOrWhiteSpace(DateOfBirth);
}

/// <summary>A board member or other relation as asked for in onboarding, with the roles the client gave them.</summary>
public sealed class BoardAnswer
{
    public string? FirstName { get; set; }
    public string? NamePrefix { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    /// <summary>ISO date (yyyy-MM-dd)</summary>
    public string? DateOfBirth { get; set; }
    /// <summary>Share in percent; empty for a relation without shares.</summary>
    public string? Share { get; set; }

    /// <summary>
    /// Only the two names and Email decide emptiness, so a row holding just a birth date, share or
    /// roles counts as empty.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(FirstName) && string.IsNullOrWhiteSpace(LastName) && string.IsNullOrWhiteSpace(Email);

    public List<string> Roles { get; set; } = [];
}

public sealed class OnboardingAnswers
{
    /// <summary>
    /// Web defaults use camelCase property names and match them case-insensitively on read. The
    /// options are held in one static instance so every Parse and ToJson call shares them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string? Kind { get; set; }

    // Persoon
    public Dictionary<string, string?> Self { get; set; } = [];
    public Dictionary<string, string?> Partner { get; set; } = [];
    public bool? HasPartner { get; set; }
    public bool? HasChildren { get; set; }
    /// <summary>Birth dates the client confirms, keyed by id.</summary>
    public Dictionary<Guid, string> KnownBirthDates { get; set; } = [];
    public List<ChildAnswer> Children { get; set; } = [];
    /// <summary>E-mail addresses the client confirms, keyed by id, like KnownBirthDates.</summary>
    public Dictionary<Guid, string> KnownEmails { get; set; } = [];
    public List<string> SelfRoles { get; set; } = [];

    // Bestuur
    public string? LegalForm { get; set; }
    public bool? HasHolding { get; set; }
    public string? HoldingKvk { get; set; }
    public string? StructureNote { get; set; }

    // Eigenheid
    public string? CompanyNote { get; set; }
    public string? SelfShare { get; set; }

    // Board and relations
    public List<BoardAnswer> Board { get; set; } = [];

    // Fiscaal
    public string? VatFiling { get; set; }
    public bool? AnnualAccounts { get; set; }
    public int? AnnualAccountsFrom { get; set; }
    public bool? CorporateTax { get; set; }
    public bool? Payroll { get; set; }
    /// <summary>no / yes / other</summary>
    public string? Software { get; set; }
    /// <summary>Software name when Software == "other".</summary>
    public string? SoftwareOther { get; set; }
    public bool SoftwareChange { get; set; }

    // Toestemming
    public bool? VatAuthorisation { get; set; }
    public bool? PayrollAuthorisation { get; set; }
    public bool Consent { get; set; }

    /// <summary>
    /// Null or whitespace input, the JSON literal null (which deserializes to null) and malformed
    /// JSON all give a fresh empty object. Unreadable stored answers are therefore dropped without
    /// a trace, and a later ToJson overwrites them.
    /// </summary>
    public static OnboardingAnswers Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new();
        }
        try
        {
            return JsonSerializer.Deserialize<OnboardingAnswers>(json, Json) ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);
}

/// <summary>The "a few details are still missing" emails (welcome invitation and reminders): friendly, with
/// the step-by-step way in.</summary>
public static class OnboardingEmails
{
    /// <summary>
    /// Plain strips control characters from the portal name, so it cannot add line breaks to the
    /// subject.
    /// </summary>
    public static string Subject(string portalName, bool reminder, IStringLocalizer L) => reminder
        ? L["{0}: reminder, a few details still missing", Plain(portalName)]
        : L["{0}: welcome, a few details to get started", Plain(portalName)];

    public static string InvitationText(string name, string email, string us, IReadOnlyList<(string Section, string Name)> missing,
        AccountManager? manager, string link, DateTimeOffset expires, TimeZoneInfo timeZone, bool reminder, IStringLocalizer L)
    {
        // The offset comes from the converted value, so it follows daylight saving at the expiry
        // moment itself rather than at sending time.
        var local = TimeZoneInfo.ConvertTime(expires, timeZone);
        var offset = local.Offset;
        // The format pattern is itself localized, so date order and the word before the time
        // follow the email's language.
        var stamp = local.ToString(L["d MMMM yyyy 'at' HH:mm"], Services.Localization.LocalizerCulture.FormatCulture(L));
        // The "hh" format of a TimeSpan drops the sign, so the sign is added by hand. For example,
        // an offset of -05:00 prints "UTC-05:00", and +01:00 prints "UTC+01:00".
        var when = $"{stamp} (UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset:hh\\:mm})";
        var text = new System.Text.StringBuilder()
            .Append(L["Hello {0},", Plain(name)]).Append("\n\n")
            .Append(reminder
                ? L["A friendly reminder: {0} still needs a few details from you to get started.", Plain(us)]
                : L["{0} would like to welcome you as a new client. To get started we need a few details from you; it takes about ten minutes.", Plain(us)]).Append("\n\n");
        // The list of open items comes before the button, so the reader sees what is needed before
        // clicking.
        AppendMissing(text, missing, L);
        text.Append(Services.Branding.BrandedEmail.Button(L["Get started"], link)).Append("\n\n")
            .Append(L["How it works:"]).Append('\n')
            .Append(L["1. Select Get started."]).Append('\n')
            .Append(L["2. Choose a password."]).Append('\n')
            .Append(L["3. Set up two-step sign-in with an authenticator app on your phone, such as Microsoft Authenticator or Google Authenticator. This takes about two minutes."]).Append('\n')
            .Append(L["4. Answer a few short questions. You can stop at any time and continue later."]).Append("\n\n")
            .Append(L["This invitation is personal: it is for {0} only, works once and is valid until {1}.", Plain(email), when]).Append("\n\n");
        return Ending(text, us, manager, link, L);
    }

    public static string ContinueText(string name, string us, IReadOnlyList<(string Section, string Name)> missing,
        AccountManager? manager, string link, bool reminder, IStringLocalizer L)
    {
        var text = new System.Text.StringBuilder()
            .Append(L["Hello {0},", Plain(name)]).Append("\n\n")
            .Append(reminder
                ? L["A friendly reminder: {0} still needs a few details from you to get started.", Plain(us)]
                : L["{0} would like to welcome you as a new client. To get started we need a few details from you; it takes about ten minutes.", Plain(us)]).Append("\n\n");
        AppendMissing(text, missing, L);
        text.Append(Services.Branding.BrandedEmail.Button(L["Continue"], link)).Append("\n\n")
            .Append(L["Sign in as usual. You can stop at any time and continue later."]).Append("\n\n");
        return Ending(text, us, manager, link, L);
    }

    /// <summary>
    /// A section heading is written only when the section changes from the previous row, so rows
    /// must arrive grouped. For example, [(A,x),(B,y),(A,z)] prints heading A twice. With an empty
    /// list, only the "Still to fill in:" line and a blank line are written.
    /// </summary>
    private static void AppendMissing(System.Text.StringBuilder text, IReadOnlyList<(string Section, string Name)> missing, IStringLocalizer L)
    {
        text.Append(L["Still to fill in:"]).Append('\n');
        string? section = null;
        foreach (var (secName, rowName) in missing)
        {
            if (secName != section)
            {
                text.Append('\n').Append(Plain(secName)).Append('\n');
                section = secName;
            }
            text.Append("- ").Append(Plain(rowName)).Append('\n');
        }
        text.Append('\n');
    }

    private static string Ending(System.Text.StringBuilder text, string us, AccountManager? manager, string link, IStringLocalizer L)
    {
        // The advisor contact line is written only when a manager is given and active. Otherwise
        // the email goes straight to the safety notes.
        if (manager != null && manager.IsActive)
        {
            text.Append(L["Questions? Reply to this email or contact your advisor, {0} ({1}).", Plain(manager.DisplayName), Plain(manager.Email)]).Append("\n\n");
        }
        return text
            .Append(L["We never ask for your citizen service number (BSN)."]).Append(' ')
            .Append(L["{0} will never ask for your password or sign-in code by email or phone.", Plain(us)]).Append("\n\n")
            .Append(L["Button not working? Copy this address into your browser:"]).Append('\n')
            .Append(link)
            .ToString();
    }

    /// <summary>
    /// A null value becomes an empty string. Removing control characters such as CR, LF and tab
    /// keeps caller text from starting new lines in the plain-text body.
    /// </summary>
    private static string Plain(string value) => new(Array.FindAll((value ?? "").ToCharArray(), c => !char.IsControl(c)));
}
