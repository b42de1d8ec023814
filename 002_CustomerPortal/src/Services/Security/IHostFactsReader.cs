/*
 * Reads host facts synchronously through a single Read call.
 */
namespace CustomerPortal.Services.Security;

public interface IHostFactsReader
{
    HostFacts Read();
}
