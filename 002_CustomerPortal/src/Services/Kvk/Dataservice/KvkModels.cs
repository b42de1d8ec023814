using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;

namespace CustomerPortal.Services.Kvk.Dataservice
{
    /// <summary>
    /// A KVK bedrag: amount plus currency, rendered in Dutch notation
    /// (e.g. "EUR 6.946.377,00") for the staff PDF.
    /// </summary>
    public sealed record KvkDsMoney(decimal? Amount, string? Currency)
    {
        /// <summary>
        /// Null Amount gives an empty string rather than a bare currency code, and a missing
        /// Currency falls back to "EUR". The nl-NL culture uses dot grouping and comma decimals, so
        /// 6946377 renders as "EUR 6.946.377,00".
        /// </summary>
        public string Text => Amount?.ToString("#,##0.00", CultureInfo.GetCultureInfo("nl-NL"))
                               is { } v ? $"{Currency ?? "EUR"} {v}" : string.Empty;
    }

    /// <summary>Kapitaal met bedrag en aandelen, zoals getoond op de KVK-uittreksel.</summary>
    public sealed record KvkDsCapital(KvkDsMoney? Amount, List<string>? Shares)
    {
        /// <summary>
        /// Empty parts are dropped before joining, so a missing amount leaves no leading "; ", and
        /// an empty result means nothing to show.
        /// </summary>
        public string Text => string.Join("; ", new[] { Amount?.Text }.Concat(Shares ?? [])
                                                         .Where(s => !string.IsNullOrWhiteSpace(s)));
    }
}
