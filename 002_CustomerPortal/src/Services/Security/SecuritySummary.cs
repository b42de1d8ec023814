using System;
using System.Collections.Generic;

namespace CustomerPortal.Services.Security
{
    /// <summary>
    /// Den kompakta sammanfattningen av en skanning.
    /// </summary>
    public sealed record SecuritySummary(
        DateTimeOffset At,
        int Total,
        int InOrder,
        int Attention,
        int Red,
        int Unknown,
        int Accepted,
        List<string> RedKeys);
}
