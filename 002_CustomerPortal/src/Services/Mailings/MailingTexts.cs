using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Localization;

namespace CustomerPortal.Services.Mailings;

/// <summary>Helpers on the mailing text variants.</summary>
public static class MailingTexts
{
    /// <summary>
    /// A variant counts as having text in a language only when both its subject and its body are
    /// filled; any language other than "en" is checked against the Nl fields.
    /// </summary>
    public static bool HasText(MailingVariant text, string language)
    {
        return language == "en"
            ? !string.IsNullOrWhiteSpace(text.SubjectEn) && HasBody(text, text.BodyEn)
            : !string.IsNullOrWhiteSpace(text.SubjectNl) && HasBody(text, text.BodyNl);
    }

    /// <summary>Body content: HTML bodies count as empty when their text is blank.</summary>
    private static bool HasBody(MailingVariant text, string body) => text.IsHtml
        ? MailingHtml.HasContent(body)
        : !string.IsNullOrWhiteSpace(body);

    public static bool HasAnyText(MailingVariant? text) =>
        text != null && Languages.All.Any(language => HasText(text, language));

    /// <summary>
    /// Who is written to decides which text speaks. A non-general text wins
    /// only when it has text; the general text is the fallback.
    /// </summary>
    public static MailingVariant? For(IReadOnlyCollection<MailingVariant> variants, string kind)
    {
        // Looked up before the kind check, but only returned for a non-general kind, so asking for
        // "general" falls straight to the general variant.
        var specific = variants.FirstOrDefault(v => v.Key == kind);
        if (kind != "general" && HasAnyText(specific))
        {
            return specific;
        }

        // A specific variant without text in any language falls back here; null means neither
        // variant has text to send.
        var general = variants.FirstOrDefault(v => v.Key == "general");
        return HasAnyText(general) ? general : null;
    }

    public static List<string> LanguagesOf(MailingVariant text) =>
        Languages.All.Where(language => HasText(text, language)).ToList();
}
