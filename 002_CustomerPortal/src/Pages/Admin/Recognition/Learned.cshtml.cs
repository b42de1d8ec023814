/*
 * Backs a staff page with four tabs over what recognition has learned: layouts, kinds of document,
 * screen rules and identity corrections. The GET handler normalizes the tab and loads the counts
 * and teach samples on every tab. It then loads only the data that tab shows. Each post changes
 * one item through a service, puts a message or error in TempData, and redirects to a tab, so the
 * outcome appears on the following GET. OnPageHandlerExecutionAsync runs before every handler and
 * stops the admin-only handler for users who are not admins.
 */
using CustomerPortal.Data;
using CustomerPortal.Pages;
using CustomerPortal.Services;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Recognition;

/// <summary>What the system has learned while reading documents, shown so a mistake can be corrected where it is shown: the layouts
/// the recognition remembers and the plain words each document type is named by, with the examples that taught them; the screen rules
/// that file a document without asking; and the point where a reader's reworking teaches the identity document reading.</summary>
[Authorize(Policy = "Staff")]
public class LearnedModel : PageModel
{
    private readonly LearnedOverviewService _learned;
    private readonly BulkIntakeRuleService _rules;
    private readonly MrzLearning _mrz;
    private readonly IStringLocalizer<SharedResource> _L;
    private readonly DocumentRequestService _requests;

    public LearnedModel(LearnedOverviewService learned, BulkIntakeRuleService rules, MrzLearning mrz, IStringLocalizer<SharedResource> L, DocumentRequestService requests)
    {
        _learned = learned;
        _rules = rules;
        _mrz = mrz;
        _L = L;
        _requests = requests;
    }

    /// <summary>Only an owner or an admin sees the identity corrections and may forget one; everyone else sees the layouts,
    /// the kinds of document and the screen rules.</summary>
    public bool IsAdmin => User.IsInRole("Owner") || User.IsInRole("Admin");

    /// <summary>
    /// These are the accepted tab values. Any other value falls back to "layouts".
    /// </summary>
    public static readonly string[] Tabs = ["layouts", "kinds", "rules", "id"];
    /// <summary>
    /// This is compared with the handler name, such as "DeleteIdCorrection" for
    /// OnPostDeleteIdCorrectionAsync, and the match ignores case.
    /// </summary>
    private static readonly HashSet<string> AdminHandlers = new(StringComparer.OrdinalIgnoreCase) { "DeleteIdCorrection" };

    public override async Task OnPageHandlerExecutionAsync(PageHandlerExecutingContext context, PageHandlerExecutionDelegate next)
    {
        // A request with no handler method, or one with an empty name, passes through unchecked.
        if (!IsAdmin && context.HandlerMethod?.Name is { Length: > 0 } name && AdminHandlers.Contains(name))
        {
            // Setting a result and returning without calling next means the handler never runs.
            context.Result = Forbid();
            return;
        }
        await next();
    }

    [BindProperty(SupportsGet = true)] public string? Tab { get; set; }

    /// <summary>
    /// These empty defaults let the view render any tab, even though each tab fills only some of
    /// these properties.
    /// </summary>
    public LearnedCounts Counts { get; private set; } = new(0, 0, 0, 0, 0);
    public List<RecognitionTemplate> Templates { get; private set; } = [];
    public Dictionary<Guid, Guid?> Examples { get; private set; } = new();
    public List<BulkIntakeRule> Rules { get; private set; } = [];
    public List<MrzLearnedCorrection> IdCorrections { get; private set; } = [];
    public MrzLearning.Stats IdStats { get; private set; } = new(0, 0, 0, new List<(string, int)>(), new List<MrzLearnedCorrection>());
    public List<TeachSample> Samples { get; private set; } = [];

    public async Task OnGetAsync(CancellationToken ct)
    {
        // For example, ?tab=id from a user who is not an admin becomes "layouts". A null tab also
        // becomes "layouts", because Contains is false for null.
        Tab = Tabs.Contains(Tab) && (IsAdmin || Tab != "id") ? Tab : "layouts";
        var viewer = await _requests.ViewerAsync(User, ct);
        Counts = await _learned.CountsAsync(ct);
        Samples = await _learned.SamplesAsync(null, ct, viewer);
        switch (Tab)
        {
            case "id":
                IdCorrections = await _learned.IdCorrectionsAsync(ct);
                IdStats = await _mrz.StatsAsync(ct);
                // The identity tab shows only identity layouts. The other tabs exclude them.
                Templates = (await _learned.TemplatesAsync(ct)).Where(IsIdLayout).ToList();
                break;
            case "rules":
                Rules = await _rules.AllAsync(ct);
                break;
            default:
                // On "kinds", a template is shown when it has a document type or a category. On
                // "layouts", it needs at least one parsed field or block. One template can
                // therefore appear on both tabs.
                Templates = (await _learned.TemplatesAsync(ct)).Where(t => !IsIdLayout(t)
                    && (Tab == "kinds"
                        ? t.DocumentType is not null || t.Category is not null
                        : LearnedLayouts.ParseJson<TemplateField>(t.FieldsJson).Count > 0
                          || LearnedLayouts.ParseJson<TemplateBlock>(t.BlocksJson).Count > 0)).ToList();
                // This makes one awaited lookup per template, one after another. It runs only for
                // the layouts and kinds tabs.
                foreach (var t in Templates)
                    Examples[t.Id] = await _learned.ExampleOfAsync(t, ct, viewer);
                break;
        }
    }

    /// <summary>The layout of an identity document. Shown on its own tab.</summary>
    public static bool IsIdLayout(RecognitionTemplate t) => IdLayouts.IsIdLayout(LearnedLayouts.ParseJson<string>(t.IdsJson));

    public async Task<IActionResult> OnPostTemplateAsync(Guid id, string name, string? documentType, string tab, CancellationToken ct)
    {
        // An empty document type is sent as null. The posted tab brings the user back to the tab
        // they came from.
        if (await _learned.UpdateTemplateAsync(id, name, string.IsNullOrEmpty(documentType) ? null : documentType, ct))
            TempData["Message"] = _L["Saved."].Value;
        else
            TempData["Error"] = _L["This could not be saved."].Value;
        return RedirectToPage(new { tab });
    }

    /// <summary>A figure the reader reports as wrong is forgotten, and the rest of the layout stays.</summary>
    public async Task<IActionResult> OnPostRemoveFieldAsync(Guid id, string key, CancellationToken ct)
    {
        // When the removal returns false, no message is set and the redirect shows nothing.
        if (await _learned.RemoveFieldAsync(id, key, ct))
            TempData["Message"] = _L["The figure is forgotten; the rest of what was learned stays."].Value;
        return RedirectToPage(new { tab = "layouts" });
    }

    /// <summary>Changes the heading of a repeating block, or forgets one of its figures.</summary>
    public async Task<IActionResult> OnPostBlockAsync(Guid id, string kind, string anchor, string? removeField, CancellationToken ct)
    {
        // When a field is named, the anchor is passed as null, so only that field is forgotten and
        // the heading stays as it was.
        if (await _learned.UpdateBlockAsync(id, kind, string.IsNullOrEmpty(removeField) ? anchor : null, removeField, ct))
            TempData["Message"] = _L["Saved."].Value;
        else
            TempData["Error"] = _L["This could not be saved: the heading or label needs 1 to 6 words without figures."].Value;
        return RedirectToPage(new { tab = "layouts" });
    }

    public async Task<IActionResult> OnPostDeleteBlockAsync(Guid id, string kind, CancellationToken ct)
    {
        if (await _learned.DeleteBlockAsync(id, kind, ct))
            TempData["Message"] = _L["The repeating block is forgotten; the rest of what was learned stays."].Value;
        return RedirectToPage(new { tab = "layouts" });
    }

    public async Task<IActionResult> OnPostDeleteTemplateAsync(Guid id, string tab, CancellationToken ct)
    {
        if (await _learned.DeleteTemplateAsync(id, ct))
            TempData["Message"] = _L["The learned layout was deleted."].Value;
        return RedirectToPage(new { tab });
    }

    public async Task<IActionResult> OnPostRuleAsync(Guid ruleId, BulkBucket? bucket, string? topic, CancellationToken ct)
    {
        try
        {
            // An empty topic becomes null. A BulkIntakeException from the service is shown with
            // its own message.
            await _rules.UpdateAsync(ruleId, bucket, string.IsNullOrEmpty(topic) ? null : topic, ct);
            TempData["Message"] = _L["Saved."].Value;
        }
        catch (BulkIntakeException exception)
        {
            TempData["Error"] = exception.Message;
        }
        return RedirectToPage(new { tab = "rules" });
    }

    public async Task<IActionResult> OnPostDeleteRuleAsync(Guid ruleId, CancellationToken ct)
    {
        await _rules.DeleteAsync(ruleId, ct);
        // The success message is set unconditionally, because DeleteAsync returns nothing to
        // check.
        TempData["Message"] = _L["The rule is removed."].Value;
        return RedirectToPage(new { tab = "rules" });
    }

    public async Task<IActionResult> OnPostDeleteIdCorrectionAsync(Guid id, CancellationToken ct)
    {
        // Only admins reach this handler, because of the check in OnPageHandlerExecutionAsync.
        if (await _learned.DeleteIdCorrectionAsync(id, ct))
            TempData["Message"] = _L["The correction is forgotten."].Value;
        return RedirectToPage(new { tab = "id" });
    }
}
