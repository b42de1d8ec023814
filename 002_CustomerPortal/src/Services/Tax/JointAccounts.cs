using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// Whether a bank statement is for the account holder alone, or for them
/// and someone else as well.
///
/// A joint account is one the holder's spouse also draws from.  Unlike a
/// savings account, the holder is not the only one who ever spends from
/// it, so its balance cannot be taken as the whole of their money.
/// </summary>
public static partial class JointAccounts {
    /// <summary>The holder line on a joint account statement, or null when the
    /// statement says nothing of the kind.
    ///
    /// Looked for next to the account rather than anywhere on the page: a
    /// statement for a business that happens to have both signers living at
    /// the same address carries neither "E/O" nor "gezamenlijke rekening",
    /// and "hr" and "dhr" are not jointness.  When <paramref name="iban"/> is
    /// given and the page carries more than one account, only the lines
    /// around that account count — a holder line far from the account
    /// belongs to one of the others.</summary>
    public static string? Detect(string text, string? iban = null) {
        // Empty or whitespace text has no holder line.
        if (string.IsNullOrWhiteSpace(text)) return null;

        // The text is split on "\n" only; Trim takes off any leftover "\r".
        var lines = text.Split('\n').Select(l => l.Trim()).ToList();
        IEnumerable<string> near = lines;

        var account = iban?.Replace(" ", "");
        // The account filter applies only when an IBAN is given and more than one line looks like
        // an IBAN; a page with a single account is searched whole.
        if (account is { Length: > 0 } &&
            lines.Count(l => IbanLike().IsMatch(l)) > 1) {
            var local = BusinessAccounts.AroundAccount(lines, account);
            // When the account is not found on a page with several accounts, the result is null
            // rather than a search of the whole page.
            if (local is null) return null;
            near = local;
        }

        // The first matching line wins, and blank lines are skipped.
        var holder = near.FirstOrDefault(l => l.Length > 0 && Joint().IsMatch(l));
        if (holder is null) return null;
        // The holder line is cut to at most 120 characters.
        return holder.Length <= 120 ? holder : holder[..120];
    }

    /// <summary>
    /// This is a rough IBAN shape: two letters, two digits, then three to seven groups of four. It
    /// counts accounts and does not check them.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]{2}\s?\d{2}(\s?[A-Z0-9]{4}){3,7}", RegexOptions.CultureInvariant)]
    private static partial Regex IbanLike();

    // "hr" and "dhr" appear on a statement for a business nearly as often
    // as "mr"/"mrs" — as salutations, "hr" alone meaning heer — so they
    // count only when two titled persons are joined by "en" or "&".
    [GeneratedRegex(@"\ben\s*/\s*of\b|\bE\s*/\s*O\b|gezamenlijke\s+rekening|\brekeninghouders\b"
        + @"|\b(dhr|hr|de heer|mw|mevr|mevrouw)\.?\s+\S.{0,60}?\s(en|&)\s+(dhr|hr|de heer|mw|mevr|mevrouw)\b"
        + @"|^[A-Z]\.(\s?[A-Z]\.)*\s+[A-Z][\w-]+(\s[\w-]+)?\s+(en|&)\s+[A-Z]\.(\s?[A-Z]\.)*\s+\S+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Joint();
}
