using System;

namespace CustomerPortal.Services.Security
{
    /// <summary>
    /// Allt en kontroll får veta under skanningen – klockan, vad Windows
    /// rapporterar om sig själv just nu, och fakta från värden.
    /// </summary>
    public sealed record SecurityCheckContext(
        DateTimeOffset Now,
        WindowsFactsSnapshot Windows,
        HostFacts Host);
}
