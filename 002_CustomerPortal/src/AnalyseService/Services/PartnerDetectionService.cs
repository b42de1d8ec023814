using System.Text.RegularExpressions;

namespace CustomerPortal.AnalyseService.Services;

public sealed partial class PartnerDetectionService
{
    [GeneratedRegex(@"\ben\s*/\s*of\b|\bE\s*/\s*O\b|gezamenlijke\s+rekening|\brekeninghouders\b|" +
                    // Salutation + " en " + person (case-insensitive on salutation)
                    @"\b(dhr|hr|de heer|mw|mevr|mevrouw)\.?\s+\S.{0,60}?\s(en|&)\s+(dhr|hr|de heer|mw|mevr|mevrouw)\b|" +
                    // Name-only partner at the start of the text: initials with periods and a
                    // name, then "en" or "&" and another pair of initials and a name.
                    @"^[A-Z]\.(\s?[A-Z]\.)*\s+[A-Z][\w-]+(\s[\w-]+)?\s+(en|&)\s+[A-Z]\.(\s?[A-Z]\.)*\s+\S+",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PartnerRegex();
}
