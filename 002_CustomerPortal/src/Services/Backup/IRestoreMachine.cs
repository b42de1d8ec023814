namespace CustomerPortal.Services.Backup;

/// <summary>
/// The machine's side of a restore: stopping the portal, starting it again, and waiting
/// until it answers.
/// </summary>
public interface IRestoreMachine
{
    /// <summary>Stops the portal, leaving the machine's side of it running to do the rest.</summary>
    Task StopPortalAsync(CancellationToken ct);
    /// <summary>Starts the portal again on the same machine.</summary>
    Task StartPortalAsync(CancellationToken ct);

    /// <summary>Polls the portal's real address until it answers, or gives up — the thing
    /// the container reporting itself running said nothing about.</summary>
    Task<bool> WaitHealthyAsync(string url, CancellationToken ct);
}
