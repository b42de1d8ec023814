/*
 * Says whether the host runs Windows, and collects Windows facts for a named source.
 */
namespace CustomerPortal.Services.Security;

public interface IWindowsFactsCollector
{
    bool IsWindows { get; }

    Task<WindowsFacts> CollectAsync(string source, CancellationToken ct);
}
