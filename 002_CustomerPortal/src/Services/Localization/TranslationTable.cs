using System.Collections.Frozen;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace CustomerPortal.Services.Localization;

/// <summary>The portal's strings and their translations: one JSON file per language, embedded in the assembly,
/// loaded once and shared by <see cref="JsonStringLocalizer"/> and <see cref="For"/>.</summary>
public sealed class TranslationTable
{
    public const string ResourcePrefix = "CustomerPortal.Localization.";

    private readonly FrozenDictionary<string, FrozenDictionary<string, string>> _languages;

    /// <summary>
    /// By default only files embedded in this assembly are read.
    /// </summary>
    public TranslationTable() : this(typeof(TranslationTable).Assembly) { }

    public TranslationTable(Assembly assembly)
    {
        var raw = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var conflicts = new List<string>();
        var jsonOptions = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

        // Ordinal name order fixes which file is read first. Conflicts therefore always keep the
        // same wording and are listed in the same order.
        foreach (var resource in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
                     .Order(StringComparer.Ordinal))
        {
            // The language is the part of the name up to the first slash; anything else in the folder is not a language.
            var tag = resource[ResourcePrefix.Length..];
            var separator = tag.IndexOfAny(['/', '\\']);
            // A name with no separator, or one that starts with it, has no language part.
            if (separator <= 0) continue;

            var language = Languages.Normalize(tag[..separator]);
            if (language is null) continue;

            using var stream = assembly.GetManifestResourceStream(resource)!;
            // Options read the file's way: `//` comments are skipped, a comma may trail the last entry.
            var json = JsonSerializer.Deserialize<Dictionary<string, string>>(stream, jsonOptions) ?? [];
            // Several files for one language merge into one table. Language names match regardless
            // of case, so "NL" and "nl" share a table.
            var table = raw.TryGetValue(language, out var existing) ? existing : raw[language] = new(StringComparer.Ordinal);

            // Keys compare ordinally, so "Save" and "save" are separate strings.
            foreach (var (key, value) in json)
            {
                // `_description` and the like are notes for translators, not strings.
                if (string.IsNullOrWhiteSpace(key) || key.StartsWith('_') || string.IsNullOrWhiteSpace(value)) continue;

                // One string has one wording per language: two files disagreeing about the same string is a
                // mistake to see, not one for 'last file wins' to paper over.
                if (table.TryGetValue(key, out var already) && already != value)
                    conflicts.Add($"{language}: \"{key}\" is translated as both \"{already}\" and \"{value}\" ({tag})");
                else
                    table[key] = value;
            }
        }

        // The tables are frozen once loaded and read-only afterwards. Language lookup ignores
        // case, but string keys do not.
        _languages = raw.ToFrozenDictionary(kv => kv.Key, kv => kv.Value.ToFrozenDictionary(StringComparer.Ordinal), StringComparer.OrdinalIgnoreCase);
        // On a conflict the wording from the file read first stays in the table.
        Conflicts = conflicts;
    }

    /// <summary>Keys that did not translate to a single wording; there should be none.</summary>
    public IReadOnlyList<string> Conflicts { get; }

    /// <summary>One language's strings, or none for a language without a file.</summary>
    public IReadOnlyDictionary<string, string> For(string language)
        => _languages.TryGetValue(Languages.Normalize(language) ?? "", out var table) ? table : FrozenDictionary<string, string>.Empty;

    /// <summary>The text for a key and whether the requested language has one. An English request reads the key
    /// itself; a key with no translation reads as its own text, so a page can never show a hole.</summary>
    public (string Text, bool Translated) Lookup(CultureInfo culture, string key)
    {
        // A UI language Normalize does not recognise reads as Dutch.
        var language = Languages.Normalize(culture.TwoLetterISOLanguageName) ?? "nl";
        // This check comes before the table, so an English file is never consulted here.
        if (language == "en") return (key, true);

        // On a miss the key stands in as the text, and Translated is false.
        return _languages.TryGetValue(language, out var table) && table.TryGetValue(key, out var text) ? (text, true) : (key, false);
    }
}
