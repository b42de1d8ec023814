using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Wwft;

namespace CustomerPortal.Services.Recognition;

/// <summary>What kind of ID a document is: by its machine-readable zone where that is
/// convincing, otherwise by the words on it.</summary>
public static class IdDocumentKind
{
    public static string Classify(MrzData mrz, string text)
    {
        // One failed check is tolerated so a single misread digit does not discard the zone; a
        // kind of "other" defers to the words.
        if (mrz is not null && (mrz.ChecksValid || mrz.FailedChecks.Count <= 1) &&
            mrz.Kind != "other") return mrz.Kind;
        return FromWords(text);
    }

    /// <summary>What the words name, in Dutch, English or French, tried in order: driving
    /// licence, residence permit, identity card, passport, visa. Null for none.</summary>
    public static string FromWords(string text)
    {
        // Spaces at both ends let Has match a word at the very start or end as a whole word.
        var t = " " + Recognition.DocumentClassifier.Normalize(text ?? "") + " ";
        bool Has(params string[] words) => words.Any(w => t.Contains(" " + w + " ", StringComparison.Ordinal));
        // Order matters: a driving licence or permit often also says "identity" or "passport", so
        // the more specific kinds are tried first.
        return Has("rijbewijs", "driving licence", "permis de conduire")      ? "driving-licence" :
               Has("verblijfsdocument", "verblijfsvergunning", "residence permit", "residence document") ? "residence-permit" :
               Has("identiteitskaart", "identity card", "carte d identite", "id kaart") ? "id-card" :
               Has("paspoort", "passport", "passeport")                         ? "passport" :
               Has("visum", "visa")                                    ? "visa" :
               null;
    }

    /// <summary>Whether the MRZ is convincing: its check digits are valid, or at most one
    /// check failed.</summary>
    public static bool Convincing(MrzData mrz) =>
        mrz is not null && (mrz.ChecksValid || mrz.FailedChecks.Count <= 1);
}
