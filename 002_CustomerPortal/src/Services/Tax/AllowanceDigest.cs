namespace CustomerPortal.Services.Tax;

/// <summary>
/// One client with savings income not yet settled for one year: which year,
/// what the documents add up to, and whether the year is booked.
/// <para>
/// <c>Recovery</c> is the danger case. The client is a settled year away from
/// the gate, so it has often already been filed once without the forms, with
/// the hint exemption counted in, and the booking has to carry the
/// recovery-of-exemption charge (Box 3 art. 22a au). The admin is asked
/// rather than the rule deciding, because a booking made since the filing
/// may not need the charge.
/// </para>
/// </summary>
public sealed record AllowanceDigestItem(Guid CustomerId, string Name, int Year,
    IReadOnlyList<AllowanceResult> Hints, bool Recovery);

/// <summary>
/// The digest of what the customer documents imply. Built on demand from what
/// is already stored; nothing the attachments have not said is invented.
/// </summary>
public sealed record AllowanceDigest(
    IReadOnlyList<AllowanceDigestItem> Items,
    IReadOnlyList<string> Keys);
