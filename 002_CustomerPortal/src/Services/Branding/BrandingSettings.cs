/*
 * The settings model an administrator edits on the branding page, with data-annotation rules for
 * lengths, phone characters, email addresses, web addresses and #RRGGBB colours. Before
 * validating, BrandingStore.SaveAsync calls Normalize, so trimmed and lower-cased values are what
 * get checked and stored. HttpUrlAttribute lets blank values through and otherwise requires an
 * absolute http or https address with a host. When a shared localizer is available, its error
 * message is translated.
 */
using System.ComponentModel.DataAnnotations;
using System.Resources;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Branding;

/// <summary>What an administrator sets on the branding page.</summary>
public class BrandingSettings
{
    /// <summary>
    /// Exactly a hash and six hex digits in either case: "#1A2B3C" matches, but "#fff" and
    /// "#1a2b3c80" do not.
    /// </summary>
    public const string ColorPattern = "^#[0-9a-fA-F]{6}$";
    private const string ColorMessage = "Use a colour like #1a2b3c.";

    [Required]
    [StringLength(80)]
    [Display(Name = "Portal name")]
    public string PortalName { get; set; } = "Customer Portal";

    [Display(Name = "Show the portal name next to the logo")]
    public bool ShowNameWithLogo { get; set; } = true;

    [StringLength(120)]
    [Display(Name = "Company name")]
    public string? CompanyName { get; set; }

    [StringLength(400)]
    [Display(Name = "Address")]
    public string? Address { get; set; }

    /// <summary>
    /// Only the listed characters are allowed, and because of the star an empty string also
    /// matches.
    /// </summary>
    [StringLength(40)]
    [RegularExpression(@"^[0-9+()\-. /]*$", ErrorMessage = "Use digits, spaces and + ( ) - . / only.")]
    [Display(Name = "Telephone")]
    public string? Phone { get; set; }

    [StringLength(320)]
    [EmailAddress]
    [Display(Name = "Email address")]
    public string? Email { get; set; }

    [StringLength(300)]
    [HttpUrl]
    [Display(Name = "Website")]
    public string? Website { get; set; }

    [StringLength(300)]
    [HttpUrl]
    [Display(Name = "Privacy statement (link)")]
    public string? PrivacyUrl { get; set; }

    [StringLength(300)]
    [Display(Name = "Footer note", Description = "For example your Chamber of Commerce and VAT numbers.")]
    public string? FooterNote { get; set; }

    [StringLength(1000)]
    [Display(Name = "Sign-in page text")]
    public string? WelcomeText { get; set; }

    /// <summary>
    /// With no initializer, a fresh model starts at the enum's zero value.
    /// </summary>
    [EnumDataType(typeof(BrandFont))]
    [Display(Name = "Font")]
    public BrandFont Font { get; set; }

    [EnumDataType(typeof(BrandStyle))]
    [Display(Name = "Style")]
    public BrandStyle Style { get; set; } = BrandStyle.Custom;

    [Required]
    [RegularExpression(ColorPattern, ErrorMessage = ColorMessage)]
    [Display(Name = "Main colour (buttons and links)")]
    public string PrimaryColor { get; set; } = "#0d6efd";

    [Required]
    [RegularExpression(ColorPattern, ErrorMessage = ColorMessage)]
    [Display(Name = "Header background")]
    public string HeaderBackground { get; set; } = "#ffffff";

    [Required]
    [RegularExpression(ColorPattern, ErrorMessage = ColorMessage)]
    [Display(Name = "Header text")]
    public string HeaderText { get; set; } = "#212529";

    [Required]
    [RegularExpression(ColorPattern, ErrorMessage = ColorMessage)]
    [Display(Name = "Page background")]
    public string PageBackground { get; set; } = "#ffffff";

    /// <summary>Trims the text fields, empties blank ones and lower-cases the colours.</summary>
    public void Normalize()
    {
        // The portal name is trimmed but never set to null, so a blank name becomes "" and then
        // fails the Required check.
        PortalName = PortalName.Trim();
        CompanyName = Clean(CompanyName);
        // Line endings are unified so that "a\r\nb" and "a\nb" are stored, and compared, as the
        // same text.
        Address = Clean(Address)?.ReplaceLineEndings("\n");
        Phone = Clean(Phone);
        Email = Clean(Email);
        Website = Clean(Website);
        PrivacyUrl = Clean(PrivacyUrl);
        FooterNote = Clean(FooterNote)?.ReplaceLineEndings("\n");
        WelcomeText = Clean(WelcomeText)?.ReplaceLineEndings("\n");
        // Colours are lower-cased without being checked here, so a malformed value still fails the
        // pattern during validation.
        PrimaryColor = PrimaryColor.ToLowerInvariant();
        HeaderBackground = HeaderBackground.ToLowerInvariant();
        HeaderText = HeaderText.ToLowerInvariant();
        PageBackground = PageBackground.ToLowerInvariant();
    }

    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>Checks a web address - optional fields may be left empty.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class HttpUrlAttribute : ValidationAttribute
{
    public const string Message = "Enter a full web address starting with https://";

    public HttpUrlAttribute() : base(Message)
    {
    }

    /// <summary>
    /// Non-string and blank values count as valid, leaving presence to Required; the text is
    /// trimmed before it is parsed.
    /// </summary>
    public override bool IsValid(object? value) =>
        value is not string text || string.IsNullOrWhiteSpace(text) || IsHttpUrl(text.Trim());

    /// <summary>
    /// Looks the message up in the shared resources, so one <see cref="SharedResource" /> entry translates it; without a
    /// localizer the untranslated text is used.
    /// </summary>
    protected override ValidationResult IsValid(object? value, ValidationContext validationContext)
    {
        if (IsValid(value))
        {
            return ValidationResult.Success!;
        }

        IStringLocalizer? strings = validationContext.GetService(typeof(IStringLocalizer<SharedResource>)) as IStringLocalizer;
        // Message has no placeholder, so FormatErrorMessage returns it unchanged whatever the
        // display name is.
        string error = strings?[Message].Value ?? FormatErrorMessage(validationContext.DisplayName);

        // With a member name, the error is tied to that field; without one, the result lists no
        // members.
        if (validationContext.MemberName is null)
        {
            return new ValidationResult(error);
        }

        return new ValidationResult(error, [validationContext.MemberName]);
    }

    public static bool IsHttpUrl(string text)
    {
        // Uri.Scheme is always lower case, so mixed-case spellings pass as well.
        return Uri.TryCreate(text, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && !string.IsNullOrEmpty(uri.Host);
    }
}
