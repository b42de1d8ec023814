using System.Text.RegularExpressions;

namespace CustomerPortal.Services;

/// <summary>
/// Detects KvK numbers (8-digit Chamber of Commerce numbers) in text content.
/// </summary>
public static partial class KvKMasker
{
    // KvK keyword followed by optional spaces, an optional colon, an optional
    // "nummer" word with optional colon, and then the number.
    // Group 1 captures the 8-digit number.
    [GeneratedRegex(@"(?i)\b(?:kvk|kamer van koophandel|kvk-nummer|kvk nr\.?|kvk-nr\.?)\s*:?\s*(?:nummer\s*:?\s*)?(\d{8})\b", RegexOptions.None, 1000)]
    private static partial Regex KvkExplicitRegexSource();
}
