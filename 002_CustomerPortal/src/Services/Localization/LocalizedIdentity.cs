/*
 * Routes the portal's language choice and ASP.NET Core's built-in English messages through one
 * culture model. Languages reduces any language string to "nl" or "en" and maps it to nl-NL or
 * en-GB. CultureScope uses that mapping to set both current cultures, then restores the earlier
 * pair on Dispose. The validation adapter provider, the model-binding setup and the Identity error
 * describer all use the English default text as the localizer key. The shown text therefore
 * follows whatever UI culture is current when a message is produced.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Localization;

/// <summary>
/// Zet tijdelijk de taal van de huidige uitvoering, bijvoorbeeld voor
/// achtergrondwerk dat niet aan een verzoek hangt. <see cref="Dispose"/> zet
/// de vorige cultuur terug.
/// </summary>
public sealed class CultureScope : IDisposable
{
    /// <summary>
    /// Both cultures are kept separately because CurrentCulture (formatting) and CurrentUICulture
    /// (resource lookup) may differ before the scope starts.
    /// </summary>
    private readonly CultureInfo _culture, _uiCulture;

    private CultureScope(CultureInfo culture, CultureInfo uiCulture)
    {
        _culture = culture;
        _uiCulture = uiCulture;
    }

    /// <summary>Zet de cultuur van de <em>huidige</em> uitvoering.</summary>
    public static CultureScope Use(string? language)
    {
        // The previous cultures are captured before they are overwritten. Reversing these steps
        // would make Dispose restore the new culture instead of the old one.
        var scope = new CultureScope(CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        // Unknown or null input falls back to Dutch through Languages.Culture, so Use("de") sets
        // nl-NL. Formatting and UI culture receive the same value.
        var c = Languages.Culture(language);
        CultureInfo.CurrentCulture = c;
        CultureInfo.CurrentUICulture = c;
        return scope;
    }

    /// <summary>
    /// Restores exactly the pair captured by Use. Nested scopes unwind correctly only when disposed
    /// in reverse order, as using blocks do.
    /// </summary>
    public void Dispose()
    {
        CultureInfo.CurrentCulture = _culture;
        CultureInfo.CurrentUICulture = _uiCulture;
    }
}

/// <summary>
/// De talen van de portal. Nederlands de default, Engels de tweede.
/// </summary>
public static class Languages
{
    public const string Dutch = "nl";
    public const string English = "en";

    /// <summary>
    /// GetCultureInfo returns cached read-only instances, so these can be shared freely as statics.
    /// </summary>
    public static readonly CultureInfo DutchCulture = CultureInfo.GetCultureInfo("nl-NL");
    public static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo("en-GB");

    /// <summary>
    /// The order matches the constants, with Dutch first.
    /// </summary>
    public static readonly string[] All = [Dutch, English];

    /// <summary>
    /// The cookie provider configured in RequestLanguage reads the cookie under this name.
    /// </summary>
    public const string CookieName = "portal.lang";

    /// <summary>
    /// De huidige taal — ook in een achtergrondtaak, waar
    /// <see cref="CultureScope"/> de cultuur zet.
    /// </summary>
    public static string Current =>
        Normalize(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? Dutch;

    /// <summary>
    /// De taal zoals de <em>gebruiker</em> haar ziet — "English" bij de
    /// keuzelijst, niet "Engels": de eigen naam van elke taal, zodat iemand
    /// een taal herkent die hij niet spreekt.
    /// </summary>
    public static string Name(string? language) =>
        Normalize(language) == English ? "English" : "Nederlands";

    /// <summary>Normaliseert naar <see cref="Dutch"/> of <see cref="English"/>; <c>null</c> als onbekend.</summary>
    public static string? Normalize(string? value)
    {
        // Null, empty and whitespace-only input yields null rather than a language, leaving the
        // fallback to the caller.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // The check is a case-insensitive prefix match on the trimmed value. " en-US " gives "en",
        // "NL-be" gives "nl", "english" gives "en", and "nld" gives "nl". "Nederlands" gives null
        // because it does not start with "nl".
        var v = value.Trim();
        if (v.StartsWith(Dutch, StringComparison.OrdinalIgnoreCase)) return Dutch;
        if (v.StartsWith(English, StringComparison.OrdinalIgnoreCase)) return English;
        return null;
    }

    /// <summary>
    /// Everything that does not normalize to English maps to DutchCulture, including null and
    /// unknown codes.
    /// </summary>
    public static CultureInfo Culture(string? language) =>
        Normalize(language) == English ? EnglishCulture : DutchCulture;
}

/// <summary>
/// Geeft elk validatie-attribuut zonder eigen melding de standaardmelding van
/// ASP.NET Core als sleutel, zodat de localizer die in de cultuur van het
/// verzoek oplost. Een al gezette melding (<c>ErrorMessage</c> of
/// <c>ErrorMessageResourceName</c>) wint altijd.
/// </summary>
public sealed class LocalizedValidationAttributeAdapterProvider : IValidationAttributeAdapterProvider
{
    /// <summary>
    /// The framework's own provider still builds the actual adapters; this class only fills in the
    /// message key first.
    /// </summary>
    private readonly ValidationAttributeAdapterProvider _inner = new();

    public IAttributeAdapter? GetAttributeAdapter(ValidationAttribute attribute, IStringLocalizer? stringLocalizer)
    {
        // Attributes carrying an explicit or resource-based message are left untouched. The
        // attribute itself is mutated, so once ErrorMessage is set, later calls for the same
        // instance skip this branch.
        if (attribute.ErrorMessage == null && attribute.ErrorMessageResourceName == null)
        {
            // StringLength picks the two-bound text only when MinimumLength > 0; its placeholders
            // are {0} field, {1} maximum and {2} minimum. Attribute types not listed get null and
            // keep their built-in message.
            var key = DefaultMessage(attribute);
            if (key != null) attribute.ErrorMessage = key;
        }
        // With a localizer supplied and only ErrorMessage set, the framework adapter formats the
        // message through that localizer, so the English key is looked up per culture.
        return _inner.GetAttributeAdapter(attribute, stringLocalizer);
    }

    /// <summary>Sleutel per attribuut-type, vast plakmodel (ASP.NET Core defaults).</summary>
    public static string? DefaultMessage(ValidationAttribute attribute) => attribute switch
    {
        RequiredAttribute => "The {0} field is required.",
        StringLengthAttribute s when s.MinimumLength > 0
            => "The field {0} must be a string with a minimum length of {2} and a maximum length of {1}.",
        StringLengthAttribute => "The field {0} must be a string with a maximum length of {1}.",
        EmailAddressAttribute => "The {0} field is not a valid e-mail address.",
        UrlAttribute => "The {0} field is not a valid fully-qualified http, https, or ftp URL.",
        PhoneAttribute => "The {0} field is not a valid phone number.",
        RangeAttribute => "The field {0} must be between {1} and {2}.",
        CompareAttribute => "'{0}' and '{1}' do not match.",
        RegularExpressionAttribute => "The field {0} must match the regular expression '{1}'.",
        MinLengthAttribute => "The field {0} must be a string or array type with a minimum length of '{1}'.",
        MaxLengthAttribute => "The field {0} must be a string or array type with a maximum length of '{1}'.",
        _ => null
    };
}

/// <summary>
/// Maakt model-<em>binding</em>-meldingen cultuurbewust: de meldingen van
/// ASP.NET Core's <see cref="DefaultModelBindingMessageProvider"/> lopen via
/// de localizer, met de Engelse standaardtekst als sleutel.
/// </summary>
public static class LocalizedModelBinding
{
    /// <summary>
    /// Each accessor is a lambda that runs when a binding error occurs. The lookup therefore
    /// happens in that request's culture, not in the culture at configuration time.
    /// </summary>
    public static void Configure(MvcOptions o, IStringLocalizer L)
    {
        var provider = o.ModelBindingMessageProvider;
        provider.SetValueIsInvalidAccessor(v => L["The value '{0}' is invalid.", v]);
        // Invalid and null values share one key, so a single translation covers both.
        provider.SetValueMustNotBeNullAccessor(v => L["The value '{0}' is invalid.", v]);
        provider.SetAttemptedValueIsInvalidAccessor((v, field) => L["The value '{0}' is not valid for {1}.", v, field]);
        provider.SetNonPropertyAttemptedValueIsInvalidAccessor(v => L["The value '{0}' is not valid.", v]);
        provider.SetUnknownValueIsInvalidAccessor(field => L["The supplied value is invalid for {0}.", field]);
        provider.SetNonPropertyUnknownValueIsInvalidAccessor(() => L["The supplied value is invalid."]);
        provider.SetMissingBindRequiredValueAccessor(field => L["A value for the '{0}' parameter or property was not provided.", field]);
        provider.SetMissingKeyOrValueAccessor(() => L["A value is required."]);
        provider.SetMissingRequestBodyRequiredValueAccessor(() => L["A non-empty request body is required."]);
        provider.SetValueMustBeANumberAccessor(field => L["The field {0} must be a number.", field]);
        provider.SetNonPropertyValueMustBeANumberAccessor(() => L["The field must be a number."]);
    }
}

/// <summary>
/// Identity-standaardmeldingen cultuurbewust.
/// </summary>
public sealed class LocalizedIdentityErrorDescriber : IdentityErrorDescriber
{
    /// <summary>
    /// Code stays the override's method name through nameof; only Description is localized, so
    /// callers that compare codes see the same value in every language.
    /// </summary>
    private static IdentityError Error(string code, string description) =>
        new() { Code = code, Description = description };

    /// <summary>
    /// Keys are resolved against the SharedResource resources in the current UI culture at the
    /// moment each method is called.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _L;
    public LocalizedIdentityErrorDescriber(IStringLocalizer<SharedResource> L) => _L = L;
    public override IdentityError DefaultError() => Error(nameof(DefaultError), _L["An unknown failure has occurred."]);
    public override IdentityError ConcurrencyFailure() => Error(nameof(ConcurrencyFailure), _L["Optimistic concurrency failure, object has been modified."]);
    public override IdentityError PasswordMismatch() => Error(nameof(PasswordMismatch), _L["Incorrect password."]);
    public override IdentityError InvalidToken() => Error(nameof(InvalidToken), _L["Invalid token."]);
    public override IdentityError RecoveryCodeRedemptionFailed() => Error(nameof(RecoveryCodeRedemptionFailed), _L["Recovery code redemption failed."]);
    public override IdentityError LoginAlreadyAssociated() => Error(nameof(LoginAlreadyAssociated), _L["A user with this login already exists."]);
    /// <summary>
    /// A null name is passed as an empty string, so the message reads '' in place of the name.
    /// </summary>
    public override IdentityError InvalidUserName(string? userName) => Error(nameof(InvalidUserName), _L["User name '{0}' is invalid, can only contain letters or digits.", userName ?? ""]);
    public override IdentityError InvalidEmail(string? email) => Error(nameof(InvalidEmail), _L["Email '{0}' is invalid.", email ?? ""]);
    public override IdentityError DuplicateUserName(string userName) => Error(nameof(DuplicateUserName), _L["User name '{0}' is already taken.", userName]);
    public override IdentityError DuplicateEmail(string email) => Error(nameof(DuplicateEmail), _L["Email '{0}' is already taken.", email]);
    public override IdentityError InvalidRoleName(string? role) => Error(nameof(InvalidRoleName), _L["Role name '{0}' is invalid.", role ?? ""]);
    public override IdentityError DuplicateRoleName(string role) => Error(nameof(DuplicateRoleName), _L["Role name '{0}' is already taken.", role]);
    public override IdentityError UserAlreadyHasPassword() => Error(nameof(UserAlreadyHasPassword), _L["User already has a password set."]);
    public override IdentityError UserLockoutNotEnabled() => Error(nameof(UserLockoutNotEnabled), _L["Lockout is not enabled for this user."]);
    public override IdentityError UserAlreadyInRole(string role) => Error(nameof(UserAlreadyInRole), _L["User already in role '{0}'.", role]);
    public override IdentityError UserNotInRole(string role) => Error(nameof(UserNotInRole), _L["User is not in role '{0}'.", role]);
    /// <summary>
    /// The length is passed as a format argument, so a translation must keep the {0} placeholder to
    /// show it.
    /// </summary>
    public override IdentityError PasswordTooShort(int length) => Error(nameof(PasswordTooShort), _L["Passwords must be at least {0} characters.", length]);
    public override IdentityError PasswordRequiresUniqueChars(int uniqueChars) => Error(nameof(PasswordRequiresUniqueChars), _L["Passwords must use at least {0} different characters.", uniqueChars]);
    public override IdentityError PasswordRequiresNonAlphanumeric() => Error(nameof(PasswordRequiresNonAlphanumeric), _L["Passwords must have at least one non alphanumeric character."]);
    public override IdentityError PasswordRequiresDigit() => Error(nameof(PasswordRequiresDigit), _L["Passwords must have at least one digit ('0'-'9')."]);
    public override IdentityError PasswordRequiresLower() => Error(nameof(PasswordRequiresLower), _L["Passwords must have at least one lowercase ('a'-'z')."]);
    public override IdentityError PasswordRequiresUpper() => Error(nameof(PasswordRequiresUpper), _L["Passwords must have at least one uppercase ('A'-'Z')."]);
}
