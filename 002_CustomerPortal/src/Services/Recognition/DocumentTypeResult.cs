namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Resultaat van een document-herkenning:
/// <list type="bullet">
///   <item><see cref="Type"/> — herkend documenttype, of "other"</item>
///   <item><see cref="Confidence"/> — zekerheidsscore</item>
///   <item><see cref="Score"/> — ruwe tellerwaarde voor ranking bij ambiguïteit</item>
///   <item><see cref="Reasons"/> — waarom; '@'-prefix is intern-alleen (bv. "@file-name-only", "@other-confirmed")</item>
///   <item><see cref="Year"/> — jaartal gedetecteerd in document</item>
///   <item><see cref="Period"/> — periode van het document, soms null</item>
///   <item><see cref="Facts"/> — gevonden feiten voor identiteitskruisvergelijking</item>
///   <item><see cref="Sensitive"/> — document bevat gevoelige gegevens</item>
///   <item><see cref="Runners"/> — andere kandidaat-types met score (voor ambiguïteits-meldingen)</item>
/// </list>
/// </summary>
public sealed record DocumentTypeResult(
    string Type,
    int Confidence,
    int Score,
    IReadOnlyList<string> Reasons,
    int? Year = null,
    string? Period = null,
    IReadOnlyList<DocumentFact> Facts = null!,
    bool Sensitive = false,
    IReadOnlyList<(string Type, int Score)> Runners = null!
)
{
    /// <summary>Er is een concreet type herkend.</summary>
    public bool Known => Type != "other";

    /// <summary>Het type is alleen uit de bestandsnaam afgeleid.</summary>
    public bool FromFileNameOnly => Known && Reasons.Contains("@file-name-only");

    /// <summary>Het document is bevestigd als "other".</summary>
    public bool ConfirmedOther => Type == "other" && Reasons.Contains("@other-confirmed");
}
