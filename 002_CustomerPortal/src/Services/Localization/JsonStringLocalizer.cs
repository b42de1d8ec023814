using System.Globalization;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Localization;

/// <summary><see cref="IStringLocalizer"/> over <see cref="TranslationTable"/>, for views and controllers that
/// inject <c>IStringLocalizer&lt;Shared&gt;</c> the way they would a .resx.</summary>
/// <remarks>A language that is not recognised falls back to Dutch rather than showing nothing.</remarks>
public sealed class JsonStringLocalizer(TranslationTable table, CultureInfo? culture = null) : IStringLocalizer
{
    /// <summary>
    /// With no culture given, each lookup reads the current UI culture. That lets one shared
    /// instance follow each request's language.
    /// </summary>
    public CultureInfo Culture => culture ?? CultureInfo.CurrentUICulture;

    public LocalizedString this[string name]
    {
        get
        {
            var (text, translated) = table.Lookup(Culture, name);
            // ResourceNotFound is set only when the key had no translation. An English request
            // always counts as found.
            return new(name, text, !translated);
        }
    }

    public LocalizedString this[string name, params object[] arguments]
    {
        get
        {
            var (text, translated) = table.Lookup(Culture, name);
            // The translated text is the format string, so it must carry the same {0}-style
            // placeholders as the key.
            return new(name, string.Format(Culture, text, arguments), !translated);
        }
    }

    /// <summary>
    /// Only the current language's own entries are returned, and includeParentCultures has no
    /// effect.
    /// </summary>
    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
        => table.For(Culture.TwoLetterISOLanguageName)!.Select(kv => new LocalizedString(kv.Key, kv.Value, false));
}

/// <summary>The culture a localizer formats numbers and dates in: its own.</summary>
public static class LocalizerCulture
{
    /// <summary>
    /// A localizer of any other kind formats in the thread's current culture.
    /// </summary>
    public static CultureInfo FormatCulture(this IStringLocalizer L) => (L as JsonStringLocalizer)?.Culture ?? CultureInfo.CurrentCulture;
}

/// <summary>Resolves <c>IStringLocalizer&lt;T&gt;</c> for every type to the one instance, which reads
/// <c>CultureInfo.CurrentUICulture</c> at the moment of each lookup.</summary>
public sealed class JsonStringLocalizerFactory(TranslationTable table) : IStringLocalizerFactory
{
    /// <summary>
    /// One instance serves every type and base name, so all of them read the same table.
    /// </summary>
    private readonly JsonStringLocalizer _shared = new(table);

    public IStringLocalizer Create(Type resourceSource) => _shared;

    public IStringLocalizer Create(string baseName, string location) => _shared;
}
