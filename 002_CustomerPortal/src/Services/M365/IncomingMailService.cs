using CustomerPortal.Services.Backup;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Runs the <see cref="IncomingMailReader"/> on its own schedule, as a
/// hosted background service.
/// </summary>
/// <remarks>
/// Two runs cannot overlap: the timer waits for each run to finish before
/// the next tick is taken. Nothing runs while maintenance is active.
/// </remarks>
public class IncomingMailService(
	MaintenanceState moving,
	IServiceScopeFactory scopes,
	ILogger<IncomingMailService> logger) : BackgroundService
	{
	/// <summary>How often to check the mailbox.</summary>
	public static TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(5);

	/// <summary>
	/// Leaves the loop only when stoppingToken is cancelled; a failing run is logged and the next
	/// tick still comes.
	/// </summary>
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
		{
		using var timer=new PeriodicTimer(Interval);

		// The first run happens one Interval after start, not at start. A maintenance tick is
		// skipped, not postponed.
		while (await timer.WaitForNextTickAsync(stoppingToken))
			if (!moving.Active)
				try
					{
					// A fresh scope per run, so scoped services of the reader never outlive one
					// check.
					await using var scope=scopes.CreateAsyncScope();

					await scope.ServiceProvider.GetRequiredService<IncomingMailReader>()
						.RunAsync(stoppingToken);
					}
				catch (Exception x) when (x is not OperationCanceledException)
					{ logger.LogError(x, "Reading the portal's mailbox failed."); }
		}
	}
