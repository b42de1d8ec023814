using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The sex as printed in the visual zone of an ID document, for when the machine-readable zone gave none: the value
/// after the label "Geslacht" / "Sex" / "Sexe" (Dutch documents print "V/F" for a woman and "M/M" for a man).
/// </summary>
public static partial class PrintedSexReader
{
    /// <returns>"M", "F" or "X", or null when the text holds no single clear value.</returns>
    public static string? Read(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var found = Value().Matches(text)
            .Select(m => m.Groups["v"].Value.ToUpperInvariant() switch
            {
                "V/F" or "V" or "F" or "F/F" => "F",
                "M/M" or "M" => "M",
                "X/X" or "X" => "X",
                _ => null,
            })
            .Where(v => v is not null).Distinct().ToList();
        return found.Count == 1 ? found[0] : null;
    }

    [GeneratedRegex(@"(?:geslacht|sexe?)(?:\s*/\s*(?:sex|sexe))*\s*[:.]?\s*(?<v>[VFMX](?:\s*/\s*[VFMX])?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Value();
}
