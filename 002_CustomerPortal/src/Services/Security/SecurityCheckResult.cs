using System.Collections.Generic;

namespace CustomerPortal.Services.Security
{
    /// <summary>
    /// Resultatet av en enstaka kontroll.
    /// </summary>
    public sealed record SecurityCheckResult(
        string Key,
        SecurityGroup Group,
        string Title,
        SecurityLevel Level,
        SecurityText Status)
    {
        /// <summary>Åtgärdsstegen som text – vad operatören ska göra.</summary>
        public IReadOnlyList<SecurityText> Steps { get; init; } = System.Array.Empty<SecurityText>();

        /// <summary>Snabbkommandot – helt valfritt.</summary>
        public string? Command { get; init; }

        /// <summary>Den avdelning där kontrollen kan lagas, om det finns en.</summary>
        public string? Page { get; init; }

        public string? PageLabel { get; init; }

        public string? MoreHref { get; init; }

        public System.DateTimeOffset? CheckedAt { get; init; }

        public string? Source { get; init; }
        /// <summary>
        /// Stale, like Source and CheckedAt, never affects CanAccept, CountsAsOk or any count in
        /// SecurityReport; only Level and Accepted do.
        /// </summary>
        public bool Stale { get; init; }

        /// <summary>
        /// Operatörens accepterade risk, om en finns – ortogonalt mot nivån
        /// <see cref="Level"/>, som bara säger hur allvarligt.
        /// </summary>
        public SecurityAcceptance? Accepted { get; init; }

        /// <summary>
        /// Risken kan godkännas bara för utfall som kräver uppmärksamhet.
        /// </summary>
        public bool CanAccept => Level is SecurityLevel.Critical or SecurityLevel.Warning;

        /// <summary>I ordning antingen därför att verkligheten är det, eller därför att risken är godkänd.</summary>
        public bool CountsAsOk
            => Level == SecurityLevel.Ok || Accepted is not null;
    }
}
