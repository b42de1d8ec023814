using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Recognition;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Documents;

/// <summary>
/// The member's own document numbering, so a category is shown by the number an officer
/// and a customer have agreed on ("2. Payslips") and the categories are
/// offered and sorted by it. The names come from the member's own list; the member may add an English one, shown when the interface is English.
/// </summary>
public sealed class DocumentNumberList
{
    /// <summary>
    /// The entries are kept sorted by number, so the order of All and Active never depends on the
    /// order of the input.
    /// </summary>
    public DocumentNumberList(IReadOnlyList<DocumentNumber> all) =>
        All = all.OrderBy(n => n.Number).ToList();

    /// <summary>Nothing configured: nothing is numbered, nothing to show or offer.</summary>
    public static readonly DocumentNumberList Empty = new(Array.Empty<DocumentNumber>());

    /// <summary>
    /// This holds inactive entries too; lookups go through Active, so an inactive number is never
    /// shown or used for sorting.
    /// </summary>
    public IReadOnlyList<DocumentNumber> All { get; }
    /// <summary>
    /// This is rebuilt on every read, so callers that use it in a loop filter All again each time.
    /// </summary>
    public IReadOnlyList<DocumentNumber> Active => All.Where(n => n.Active).ToList();

    /// <summary>
    /// The entry for a document: the specific document type itself, failing that the entry of
    /// its family (all allowance letters share one), failing that the entry of the given
    /// category, failing that nothing.
    /// </summary>
    public DocumentNumber? For(string? documentType, string? category = null)
    {
        // "other" is never looked up by itself, so it can only take a number through its family or
        // its category.
        var entry = documentType is not null and not "other"
            ? Active.FirstOrDefault(n => n.DocumentType == documentType)
            : null;
        // This only applies when the exact type has no active entry; a specific allowance letter
        // that has its own number keeps it.
        entry ??= Family(documentType) is { } family ? Active.FirstOrDefault(n => n.DocumentType == family) : null;
        // Without a category, a type that has no entry of its own or of its family gets null.
        return entry ?? (category is null ? null : ForCategory(category));
    }

    /// <summary>One entry for all allowance letters: the member numbers them as one kind ("1. Allowance letter").</summary>
    public static string? Family(string? documentType) =>
        documentType is not null && DocumentTypes.AllowanceLetters.Contains(documentType) ? "allowance" : null;

    /// <summary>The entry for a category: the catch-all first, failing that one bound to a document type.</summary>
    public DocumentNumber? ForCategory(string? category) =>
        category is null
            ? null
            : Active.Where(n => EffectiveCategory(n) == category).OrderBy(n => n.DocumentType is null ? 0 : 1).FirstOrDefault();

    /// <summary>The entry's own category, or its document's standard classification when the number only refers to a document.</summary>
    public static string? EffectiveCategory(DocumentNumber n) =>
        n.Category ?? DocumentCategories.ForDocumentType(n.DocumentType);

    /// <summary>The entry's name in the interface language: the English one when the interface is English and the member has typed one, else the name.</summary>
    public static string Name(DocumentNumber n) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" && !string.IsNullOrWhiteSpace(n.NameEn)
            ? n.NameEn!
            : n.Name;

    /// <summary>The number and name together ("2. Payslips"), the form everyone sees.</summary>
    public static string Label(DocumentNumber n) =>
        n.Number.ToString(CultureInfo.InvariantCulture) + ". " + Name(n);

    /// <summary>The document type's label given the number, else the classification labels all documents use.</summary>
    public string TypeLabel(string? documentType, IStringLocalizer L, string? category = null) =>
        For(documentType, category) is { } n && documentType is not null and not "other"
            ? Label(n)
            : RecognitionView.TypeName(documentType, L);

    /// <summary>The category's label given the number, else the classification's.</summary>
    public string CategoryLabel(DocumentCategory c, IStringLocalizer L) =>
        ForCategory(c.Code) is { } n ? n.Number.ToString(CultureInfo.InvariantCulture) + ". " + L[c.Label].Value
            : L[c.Label].Value;

    /// <summary>The categories by the member's order — the numbered ones first, then the unnumbered in their given order.</summary>
    public IReadOnlyList<DocumentCategory> Ordered(IEnumerable<DocumentCategory> categories) =>
        categories.Select((c, i) => (c, i)).OrderBy(x => ForCategory(x.c.Code)?.Number ?? int.MaxValue).ThenBy(x => x.i).Select(x => x.c).ToList();

    /// <summary>
    /// The document types by the member's numbers, the unnumbered ones after them in their given order.
    /// </summary>
    public IReadOnlyList<string> OrderedTypes(IEnumerable<string> types) =>
        types.Select((t, i) => (t, i)).OrderBy(x => For(x.t)?.Number ?? int.MaxValue).ThenBy(x => x.i).Select(x => x.t).ToList();

    /// <summary>
    /// The categories for a drop-down, alphabetically by their label as shown (the member's
    /// number included), ties by code.
    /// </summary>
    public IReadOnlyList<DocumentCategory> Choices(IEnumerable<DocumentCategory> categories, IStringLocalizer L) =>
        DisplayOrder.Alphabetical(categories, c => CategoryLabel(c, L), c => c.Code).ToList();

    /// <summary>
    /// Like <see cref="Choices"/> for document types, labelled as they are shown (with the
    /// member's number where there is one) so alphabetical order means the one read.
    /// </summary>
    public IReadOnlyList<string> TypeChoices(IEnumerable<string> types, IStringLocalizer L) =>
        DisplayOrder.Alphabetical(types, t => TypeLabel(t, L), t => t).ToList();
}
