namespace CustomerPortal.Services.Licensing;

/// <summary>
/// Where the status file of the licensor is read. Configuration section <c>Licensing</c>.
/// </summary>
public sealed class StatusFileOptions
{
    /// <summary>The address of the status file; empty means no check.</summary>
    public string? StatusFileUrl { get; set; }
}
