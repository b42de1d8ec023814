using System.Text.Json.Serialization;

namespace CustomerPortal.Services.Licensing;

/// <summary>One software license: what it's for, the limits it imposes,
/// and when it runs out. Everything in here is inside the signed
/// payload, so none of it can be edited afterwards.</summary>
public sealed record LicenseData(
    Guid   LicenseId,
    string LicensedTo,
// Number of seats. Null = unlimited.
int?   MaxCustomers,
// The date it starts, and the date it stops working.
// A license with no Expires never runs out.
DateOnly   Issued,
    DateOnly? Expires,
// Locks it to one customer install (matched against the install's base URL). Empty = works anywhere.
string   Domain,
// What on top of the base it's allowed to turn on. Null is left out of the key when writing.
[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
IReadOnlyList<string>?   Modules = null)
{
    /// <summary>
    /// Codes match by exact case, so a key listing "Recognition-Packs" does not turn on
    /// "recognition-packs". A key with no module list has no add-ons at all.
    /// </summary>
    public bool HasModule(string code) =>
        Modules is not null && Modules.Contains(code, StringComparer.Ordinal);

    /// <summary>The last instant the license works. Expiry is a date,
    /// so a license expiring on the 1st works all of the 1st - and stops
    /// at the start of the 2nd.</summary>
    [JsonIgnore]
    public DateTimeOffset? ExpiresAt =>
        Expires is { } e ? new DateTimeOffset(e.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero) : null;
}
