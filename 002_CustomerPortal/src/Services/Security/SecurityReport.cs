using System;
using System.Collections.Generic;
using System.Linq;

namespace CustomerPortal.Services.Security
{
    /// <summary>
    /// Resultatet av en hel skanning.
    /// </summary>
    /// <remarks>
    /// <see cref="Attention"/> och <see cref="Red"/> räknas <i>efter</i> att
    /// godkända risker har räknats bort: ett godkänt utfall syns fortfarande i
    /// <see cref="Checks"/> och räknas i <see cref="Accepted"/>. Se
    /// <see cref="SecuritySummary"/>.
    /// </remarks>
    public sealed record SecurityReport(
        DateTimeOffset At,
        IReadOnlyList<SecurityCheckResult> Checks,
        WindowsFactsSnapshot Windows)
    {
        public int Total => Checks.Count;
        /// <summary>
        /// Includes accepted checks of any level, so an accepted Critical raises InOrder and drops
        /// out of Attention and Red. Each property re-enumerates Checks on every access.
        /// </summary>
        public int InOrder => Checks.Count(c => c.CountsAsOk);
        /// <summary>
        /// Counts every acceptance regardless of Level; CanAccept is not enforced here, so an
        /// accepted Ok or Unknown check also counts.
        /// </summary>
        public int Accepted => Checks.Count(c => c.Accepted is not null);
        /// <summary>
        /// The pattern binds as "is (Critical or Warning)", so Red is always a subset of Attention.
        /// Example: 1 unaccepted Critical and 2 unaccepted Warnings give Attention 3, Red 1.
        /// </summary>
        public int Attention
            => Checks.Count(c => c.Accepted is null
                && c.Level is SecurityLevel.Critical or SecurityLevel.Warning);
        public int Red => Checks.Count(c => c.Accepted is null && c.Level == SecurityLevel.Critical);
        /// <summary>
        /// An accepted Unknown counts in InOrder, not here.
        /// </summary>
        public int Unknown => Checks.Count(c => c.Accepted is null && c.Level == SecurityLevel.Unknown);

        /// <summary>
        /// Den kompakta sammanfattningen av skanningen. Nycklarna i
        /// <see cref="SecuritySummary.RedKeys"/> är de röda utfall som inte är godkända.
        /// </summary>
        public SecuritySummary Summary()
            => new(
                At,
                Total,
                InOrder,
                Attention,
                Red,
                Unknown,
                Accepted,
                Checks.Where(c => c.Accepted is null && c.Level == SecurityLevel.Critical)
                    .Select(c => c.Key)
                    .ToList());
    }
}
