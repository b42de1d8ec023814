namespace CustomerPortal.Services.M365;

/// <summary>One thing the portal knows about its own health.</summary>
/// <param name="Key">
/// Identifies the condition for the suppression list. One per condition,
/// not one per severity change.
/// </param>
/// <param name="Level">How urgent.</param>
/// <param name="Text">English, for the log and for the administrator.</param>
/// <param name="Args">Arguments for the message text.</param>
/// <param name="ExpiresAt">
/// When a <i>transient</i> condition clears itself.
/// </param>
public sealed record HealthItem(
	string				Key,
	HealthLevel			Level,
	string				Text,
	string[]?			Args=null,
	DateTimeOffset?		ExpiresAt=null);

/// <summary>
/// One look at whether the portal can still reach the customers and reach
/// the administrator.
/// </summary>
public sealed record HealthReport(
	DateTimeOffset		CheckedAt,
	List<HealthItem>	Items)
	{
	/// <summary>The worst level in <see cref="Items"/>.</summary>
	public HealthLevel Worst => Items.Any(i => i.Level==HealthLevel.Critical) ? HealthLevel.Critical
					  : Items.Any(i => i.Level==HealthLevel.Warning)  ? HealthLevel.Warning
					  : HealthLevel.Ok;
	}
