using System;
using System.Collections.Generic;

using CustomerPortal.Data;


namespace CustomerPortal.Services.Licensing;

/// <summary>What the Administration area shows about usage reporting: the current month, the reports, the installation, where reports go and whether they are sent.</summary>
public sealed record UsageOverview(
    UsageMonth ThisMonth,
    IReadOnlyList<UsageReport> Reports,
    Guid InstallationId,
    string To,
    bool Sends
) {
    /// <summary>State of the price file.</summary>
    public PriceFileState Prices { get; init; } = PriceFileState.None;

    /// <summary>How many client logins there are.</summary>
    public int Clients { get; init; }

    /// <summary>The date the overview refers to.</summary>
    public DateOnly Today { get; init; }
}
