using CustomerPortal.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The answers the client gives on the identity page — asked once on the file
/// and carried into every report, instead of living only inside the document.
/// </summary>
public sealed record WwftClientAnswers(
    string? Purpose,
    string? SourceOfFunds,
    IReadOnlyList<string> FundsKinds,
    bool? HighRiskTies,
    IReadOnlyList<string> HighRiskCountries,
    IReadOnlyList<PepAnswer> Peps)
{
    /// <summary>Reads the identity page's form posting into answers.</summary>
    public static WwftClientAnswers Read(
        IFormCollection form,
        IEnumerable<(Guid PersonId, string Name)> people,
        IReadOnlyCollection<string> countries,
        IStringLocalizer? L = null)
    {
        // Blank or whitespace-only fields read as null, and anything else is trimmed, so every
        // check below tests null rather than empty strings.
        string? Text(string key) =>
            form.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v.ToString())
                ? v.ToString().Trim() : null;

        // Ticked boxes arrive in one posting. Only names this page renders are kept,
        // so a tampered form cannot smuggle an arbitrary string into the file.
        var kinds = form["fundsKind"].Where(k => WwftAnswerOptions.FundsKinds.Any(f => f.Key == k))
                                     .Select(k => k!).Distinct().ToList();

        // Codes are upper-cased before the allow-list check, so "ir" and "IR" both match and the
        // stored list is sorted and free of duplicates.
        var ticked = form["highRiskCountry"].Select(c => c?.ToUpperInvariant())
                    .Where(c => c != null && countries.Contains(c)).Select(c => c!)
                    .Distinct().Order().ToList();

        // A ticked country settles it; without one, the radio answers.
        var highRiskTies = ticked.Count > 0 ? true : Text("highRiskTies") switch
        {
            "yes" => true,
            "no" => false,
            _ => (bool?)null,
        };

        // One answer per person passed in, even if the form said nothing about them; such a person
        // gets a null PEP answer rather than false.
        var peps = people.Select(p =>
        {
            // A family link counts as a PEP too, and is kept as such.
            var head = Text($"pep[{p.PersonId}]") is "yes" or "family" ? true
                     : Text($"pep[{p.PersonId}]") is "no" ? false
                     : (bool?)null;
            // The last argument keeps "family" apart from a direct "yes", which both set the head
            // answer to true.
            return new PepAnswer(p.PersonId, p.Name, head, Text($"pepDetail[{p.PersonId}]"),
                                 Text($"pep[{p.PersonId}]") == "family");
        }).ToList();

        // Without written text, the ticks are drafted into a sentence.
        var sourceOfFunds = Text("sourceOfFunds")
                          ?? (L == null ? null : WwftAnswerOptions.FundsSentence(kinds, L));
        // Purpose may be null; the ticked countries and kinds lists are never null, only empty.
        return new WwftClientAnswers(Text("purpose"), sourceOfFunds, kinds, highRiskTies, ticked, peps);
    }
}
