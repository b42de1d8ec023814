using System.Globalization;

namespace CustomerPortal.Services.Expiry;

/// The steps at which expiry mails have already gone out, kept as one setting value of the
/// form "identity|step,step".
public static class ExpirySteps
{
    /// The steps already sent for this identity. Empty when nothing is stored, the value is
    /// malformed, or it was written for another identity.
    public static List<int> Sent(string? stored, string identity)
    {
        var sent = new List<int>();
        var parts = stored?.Split('|');
        // A value without exactly one '|' counts as nothing sent, so every reminder may go out
        // again.
        if (parts is not { Length: 2 }) return sent;

        // A new identity, such as a renewed certificate, starts its reminders afresh.
        if (!string.Equals(parts[0], identity, StringComparison.OrdinalIgnoreCase)) return sent;

        // Entries that are not integers are dropped without failing the rest.
        foreach (var step in parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(step, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                sent.Add(value);
        return sent;
    }

    /// A step is due when it has not been sent and is more urgent than every step already sent.
    public static bool ShouldSend(IReadOnlyCollection<int> sent, int step)
        => !sent.Contains(step) && (sent.Count == 0 || step < sent.Min());

    public static string Write(string identity, IEnumerable<int> sent)
        => identity + "|" + string.Join(',', sent.Select(s => s.ToString(CultureInfo.InvariantCulture)));
}
