namespace CustomerPortal.Services.DocumentRequests;

using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The document requests Toeslagen and Allowances ask for: the allowance decision for the
/// year, its definitive calculation and, if there is one, the recovery letter and payment
/// arrangement. They are keyed.
/// </summary>
public static class AllowanceItems
{
    /// <summary>
    /// The keys are the same in the Dutch and English lists, so an item keeps its identity
    /// whichever language it was requested in; changing a key value changes that identity.
    /// </summary>
    public const string DecisionKey = "allowances.decision";
    public const string FinalKey = "allowances.final";
    public const string RecoveryKey = "allowances.recovery";

    private static readonly string[] Letters =
        ["allowance", .. DocumentTypes.AllowanceLetters];

    /// <summary>
    /// This returns two items, or three when recovery is true, in the language chosen by english.
    /// The year only appears in the titles.
    /// </summary>
    public static List<DocumentRequestItem> For(int year, bool english, bool recovery)
    {
        // Both branches build the same two items in the same order, decision first and final
        // calculation second.
        List<DocumentRequestItem> list = english
            ?
            [
                new($"Allowance decision (advance) {year}",
                    "The decision of Dienst Toeslagen on the healthcare allowance or child budget for the year, if you have one.",
                    "Allowances", DecisionKey),
                new($"Final calculation of the allowances {year}",
                    "The definitive calculation (definitieve berekening) of Dienst Toeslagen, once you have received it.",
                    "Allowances", FinalKey),
            ]
            :
            [
                new($"Toeslagbeschikking (voorschot) {year}",
                    "De beschikking van Dienst Toeslagen over zorgtoeslag of kindgebonden budget voor dit jaar, als u die heeft.",
                    "Toeslagen", DecisionKey),
                new($"Definitieve berekening toeslagen {year}",
                    "De definitieve berekening van Dienst Toeslagen, zodra u die heeft ontvangen.",
                    "Toeslagen", FinalKey),
            ];

        // The recovery letter is only asked for when the caller says there is a repayment, and it
        // always comes last in the list.
        if (recovery)
            list.Add(english
                ? new DocumentRequestItem($"Recovery letter allowances {year}",
                    "Only if Dienst Toeslagen asks you to pay back (terugvordering): the letter and any payment arrangement.",
                    "Allowances", RecoveryKey)
                : new DocumentRequestItem($"Terugvordering toeslagen {year}",
                    "Alleen als Dienst Toeslagen geld terugvraagt: de brief en een eventuele betalingsregeling.",
                    "Toeslagen", RecoveryKey));

        return list;
    }

    /// <summary>
    /// Adds the allowance items of the tax year to a request when this customer's letters show it
    /// has an allowance: a recognised allowance letter of that year or the year before. The
    /// recovery item is added only when a recovery letter came in. An item already on the request
    /// is not added twice.
    /// </summary>
    public static async Task<IReadOnlyList<DocumentRequestItem>> AddAsync(
        AppDbContext db, Customer customer, IReadOnlyList<DocumentRequestItem> items, int taxYear, CancellationToken ct)
    {
        var types = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.CustomerId == customer.Id && r.DocumentType != null && Letters.Contains(r.DocumentType)
                && (r.DetectedYear == taxYear || r.DetectedYear == taxYear - 1))
            .Select(r => r.DocumentType!).Distinct().ToListAsync(ct);
        if (types.Count == 0) return items;

        var existing = items.Select(i => RequestTemplates.NormalizeKey(i.Key)).OfType<string>().ToHashSet();
        var added = For(taxYear, customer.PreferredLanguage == "en", types.Contains(DocumentTypes.AllowanceRecovery))
            .Where(i => existing.Add(i.Key!)).ToList();
        return added.Count == 0 ? items : [.. items, .. added];
    }
}
