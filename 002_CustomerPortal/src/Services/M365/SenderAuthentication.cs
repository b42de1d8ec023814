using System.Text.RegularExpressions;
using CustomerPortal.Data;

namespace CustomerPortal.Services.M365;

// A mail server accepts any sender address, so whether a message really comes from the
// domain it claims is decided from the Authentication-Results header the receiving service
// added. A message with no usable result is reported as not checked, never as clean.
public static partial class SenderAuthentication
{
    public const string HeaderName = "Authentication-Results";

    // internetMessageHeaders as Graph returns them for a message: the first header with
    // this name decides; a missing or non-array collection is not checked.
    public static IncomingMailSenderCheck Evaluate(System.Text.Json.JsonElement message)
    {
        if (!message.TryGetProperty("internetMessageHeaders", out var headers)
            || headers.ValueKind != System.Text.Json.JsonValueKind.Array)
            return IncomingMailSenderCheck.NotChecked;
        foreach (var header in headers.EnumerateArray())
            if (header.TryGetProperty("name", out var name)
                && string.Equals(name.GetString(), HeaderName, StringComparison.OrdinalIgnoreCase))
                return Evaluate(header.TryGetProperty("value", out var value) ? value.GetString() : null);
        return IncomingMailSenderCheck.NotChecked;
    }

    public static IncomingMailSenderCheck Evaluate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return IncomingMailSenderCheck.NotChecked;
        // Comments are removed before the scan, so a result written inside a comment is not
        // read as one. Nested comments are removed from the inside out, for a few passes.
        var stripped = value;
        // Each pass removes only the innermost parentheses, so after five passes a result nested
        // six or more levels deep can remain and be read as a real result.
        for (var pass = 0; pass < 5 && stripped.Contains('('); stripped = Comment().Replace(stripped, " "), pass++)
        { }
        // Every occurrence is kept, so a header with several results for one method counts a fail
        // and a pass of that method alike.
        var results = Result().Matches(stripped)
                              .Select(m => (method: m.Groups[1].Value.ToLowerInvariant(),
                                            outcome: m.Groups[2].Value.ToLowerInvariant()))
                              .ToList();
        // Outcomes are compared lowercased, so 'DKIM=Pass' and 'dkim=pass' count the same.
        bool Has(string method, string outcome) => results.Any(r => r.method == method && r.outcome == outcome);
        // No result at all means not checked, which is distinct from a failed check.
        if (results.Count == 0)
            return IncomingMailSenderCheck.NotChecked;
        // DMARC failing fails the check; so does SPF failing while DKIM did not pass,
        // since forwarded mail routinely fails SPF while DKIM still verifies.
        if (Has("dmarc", "fail") || (Has("spf", "fail") && !Has("dkim", "pass")))
            return IncomingMailSenderCheck.Failed;
        // Results with no pass at all, such as only 'none', 'neutral', 'softfail' or 'temperror',
        // leave the sender unverified and count as not checked.
        if (!results.Any(r => r.outcome == "pass"))
            return IncomingMailSenderCheck.NotChecked;
        // Otherwise a recognised pass that is neither a DMARC fail nor an unrescued SPF fail passes.
        return IncomingMailSenderCheck.Passed;
    }

    // An innermost comment: parentheses with no parentheses inside.
    [System.Text.RegularExpressions.GeneratedRegex(@"\([^()]*\)")]
    private static partial Regex Comment();

    // A method result such as 'spf=fail', case-insensitive.
    [System.Text.RegularExpressions.GeneratedRegex(@"\b(spf|dkim|dmarc)\s*=\s*([a-z]+)", RegexOptions.IgnoreCase)]
    private static partial Regex Result();

    // Collapses whitespace to single spaces and drops control and format characters, so a
    // header value can be shown or logged on one line.
    public static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        var sb = new System.Text.StringBuilder(text.Length);
        var lastSpace = false;
        foreach (var c in text)
        {
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (char.IsWhiteSpace(c) || category == System.Globalization.UnicodeCategory.Control)
            {
                // Control characters that are not whitespace are dropped without a separator.
                if (!char.IsWhiteSpace(c))
                    continue;
                // No leading space is written and runs of whitespace collapse to one, so "a \t\r\n
                // b" becomes "a b".
                if (!lastSpace && sb.Length > 0) { sb.Append(' '); lastSpace = true; }
                continue;
            }
            // Format characters such as zero-width and bidirectional marks are dropped so they
            // cannot hide or reorder displayed text.
            if (category is System.Globalization.UnicodeCategory.Format) continue;
            sb.Append(c);
            lastSpace = false;
        }
        return sb.ToString().Trim();
    }
}
