using System.Globalization;
using CustomerPortal.Services.Expiry;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Security;

namespace CustomerPortal.Services.Integrations;

public partial class IntegrationOverview
{
    /// <summary>Verzamelt de oordelen over één rij: het ernstigste bepaalt de toestand en het advies.</summary>
    private sealed class Verdict
    {
        /// <summary>
        /// Lower enum values are more severe. Starting at Working means only something worse than
        /// Working is ever recorded.
        /// </summary>
        private IntegrationState _state = IntegrationState.Working;

        /// <summary>
        /// <c>null</c> betekent: niets te melden, de rij blijft zoals hij is. Anders het advies bij het
        /// ernstigste oordeel; bij gelijke ernst telt het eerste.
        /// </summary>
        private SecurityText? _advice;

        /// <summary>
        /// An Add with the same or a milder state is ignored, so the first advice at the most
        /// severe level is kept.
        /// </summary>
        public void Add(IntegrationState state, SecurityText advice)
        {
            if (state >= _state)
            {
                return;
            }

            _state = state;
            _advice = advice;
        }

        /// <summary>
        /// Any other level, such as one far from expiry, adds nothing.
        /// </summary>
        public void Expiry(ExpiryLevel level, string renew, string expired)
        {
            switch (level)
            {
                case ExpiryLevel.Expired:
                    Add(IntegrationState.Error, expired);
                    break;
                case ExpiryLevel.Urgent:
                    Add(IntegrationState.Error, renew);
                    break;
                case ExpiryLevel.Warning:
                    Add(IntegrationState.Attention, renew);
                    break;
            }
        }

        /// <summary>
        /// Days are truncated, e.g. 3 days 20 hours since the last success gives "3".
        /// </summary>
        public void Stale(DateTimeOffset? lastSuccess, DateTimeOffset now, TimeSpan after, string text)
        {
            if (lastSuccess is { } last && now - last > after)
            {
                Add(IntegrationState.Attention, new SecurityText(text, ((int)(now - last).TotalDays).ToString(CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Without any recorded advice the row keeps its own state and advice unchanged.
        /// </summary>
        public IntegrationRow Apply(IntegrationRow row)
            => _advice is null ? row : row with { State = _state, Advice = _advice };
    }

    /// <summary>
    /// Het jongste van twee tijdstippen; ontbreekt er een, dan telt de andere.
    /// </summary>
    private static DateTimeOffset? Latest(DateTimeOffset? a, DateTimeOffset? b)
        => a is null ? b : b is null ? a : a.Value > b.Value ? a : b;
}
