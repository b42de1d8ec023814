using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Words the controller and the pages both need for a bulk intake, put in the reader's language
/// through the caller's localizer.
/// </summary>
public static class BulkIntakeText
{
    /// <summary>A ZIP still being scanned or sorted.</summary>
    public static bool IsWorking(BulkIntakeStatus status) =>
        status is BulkIntakeStatus.Queued or BulkIntakeStatus.Unpacking or BulkIntakeStatus.Reading
            or BulkIntakeStatus.Approving;

    /// <summary>
    /// Where a ZIP ended up, in the reader's language. L is the Razor IStringLocalizer; the
    /// counters are filled in when the word has them.
    /// </summary>
    public static string StatusLabel(CustomerPortal.Data.BulkIntake i, IStringLocalizer L) => i.Status switch
    {
        BulkIntakeStatus.Uploading => L["Upload not finished"],
        BulkIntakeStatus.Queued or BulkIntakeStatus.Unpacking => L["Unpacking"],
        BulkIntakeStatus.Reading => L["Processing ZIP: {0} of {1}", i.ProcessedItems, i.TotalItems],
        BulkIntakeStatus.ReadyForReview => L["Ready for review"],
        BulkIntakeStatus.Approving => L["Filing approved documents"],
        BulkIntakeStatus.Done => L["Done"],
        BulkIntakeStatus.Rejected => L["Refused"],
        _ => L["Cancelled"],
    };

    /// <summary>Why a ZIP was refused; the code is <see cref="BulkIntake.RejectionReason"/>.</summary>
    public static string Rejection(string code, IStringLocalizer L) => code switch
    {
        "zip_bomb" => L["The ZIP unpacks to far more than its own size (a zip bomb)."],
        "path_traversal" => L["A file in the ZIP has a path that leaves the ZIP."],
        "too_many_entries" => L["The ZIP has too many files."],
        "disk_full" => L["Not enough free disk space to unpack the ZIP."],
        "virus_found" => L["Microsoft Defender found a virus in the ZIP. It was refused and moved to quarantine."],
        "scanner_down" => L["The virus scanner does not work, and uploads are refused until it does (Settings > Security alerts)."],
        _ => L["The file is not a readable ZIP."],
    };

    /// <summary>
    /// What a type is called in the result: "id-document" becomes "passport or ID card"; a type
    /// not named here is named by RecognitionView.TypeName.
    /// </summary>
    public static string KindLabel(string type, IStringLocalizer L) => type switch
    {
        "id-document" => L["passport or ID card"],
        "income-tax-return" => L["income tax return"],
        "income-tax-assessment" => L["income tax assessment"],
        "provisional-assessment" => L["provisional assessment"],
        "corporate-tax" => L["Vpb return or assessment"],
        "woz" => L["WOZ decision"],
        "annual-statement" => L["annual statement (jaaropgaaf)"],
        "bank-statement" => L["bank overview"],
        "financial-annual-overview" => L["financial annual overview"],
        "annual-accounts" => L["annual accounts"],
        "kvk-extract" => L["KvK extract"],
        "shareholder-register" => L["register of shareholders"],
        "ubo-extract" => L["UBO register extract"],
        "articles" => L["articles of association"],
        "vat-return" => L["VAT return"],
        "mortgage-statement" => L["mortgage overview"],
        "other" or null => L["other document"],
        _ => RecognitionView.TypeName(type, L),
    };

    /// <summary>A summary line: "2× passport or ID card, 1× financial annual overview".</summary>
    public static string Kinds(IEnumerable<BulkKindCount> kinds, IStringLocalizer L) =>
        string.Join(", ", kinds.Select(k => $"{k.Count}× {KindLabel(k.Type, L)}"));

    /// <summary>An officer's role in the reader's language.</summary>
    public static string RoleLabel(string code, IStringLocalizer L) => code switch
    {
        "partner" => L["Partner (vennoot)"],
        "dga" => L["Director-major shareholder (DGA)"],
        "owner" => L["Owner"],
        "shareholder" => L["Shareholder"],
        _ => L["Director"],
    };
}
