/*
 * Declares a source-generated, case-insensitive regex for a KvK label followed by eight digits.
 */
using System.Text.RegularExpressions;

namespace CustomerPortal.AnalyseService.Services;

public sealed partial class KvKDetectionService
{
    /// <summary>
    /// Only spaces, hyphens, colons, periods and letters may sit between label and digits, so "KvK
    /// 123456789" fails.
    /// </summary>
    [GeneratedRegex(@"\b(KvK|Kamer van Koophandel)[\s\-:.a-z]*\d{8}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex KvkRegex();
}
