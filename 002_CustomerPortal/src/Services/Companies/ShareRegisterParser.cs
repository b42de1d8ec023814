namespace CustomerPortal.Services.Companies;

/// <summary>
/// One line of a share register extract: the shareholder, their share counts
/// and, where the register records it, their interest in percentages and the
/// date since when they hold (§2:85–88 BW).
/// </summary>
public sealed record ShareholderLine(
    string Name,
    bool IsOrganisation,
    string? KvkNumber,
    DateOnly? DateOfBirth,
    long? Shares,
    decimal? Percent,
    bool PercentPrinted,
    string? ShareClass,
    string? Numbers,
    DateOnly? Since,
    bool Pledge,
    bool Usufruct);

/// <summary>
/// The shareholders of a company as they stand on a share register extract.
/// </summary>
public sealed record ShareRegisterRead(
    string CompanyName,
    string? KvkNumber,
    long? IssuedShares,
    List<ShareholderLine> Shareholders);
