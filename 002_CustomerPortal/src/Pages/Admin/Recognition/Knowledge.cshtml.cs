/*
 * Runs an admin page that exports what recognition has learned as a zip pack and imports packs
 * from an upload or from a starter pack. Every handler first calls LoadAsync, which asks the pack
 * service whether this portal may use the page and fills the starter list. When that answer is no,
 * the GET handler still renders the page, while each post returns 403. Import has two steps: the
 * pack bytes are read and planned for preview and kept under a token, and Apply later fetches them
 * back by that token. Problem, Refusal and Hit turn service codes into localized text for the
 * view.
 */
using CustomerPortal.Pages;
using CustomerPortal.Services;
using CustomerPortal.Services.Recognition.KnowledgePacks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Recognition;

/// <summary>The knowledge-sharing page: one place to teach the recognition from your own documents and to share what was
/// learned in one portal with every other, with nothing about any client in either direction. Load, look over what leaves and
/// what arrives, apply: nothing is changed until the download is clicked or Apply is chosen.</summary>
[Authorize(Policy = "Admin")]
public class KnowledgeModel : PageModel
{
    private readonly KnowledgePackService _packs;
    private readonly IStringLocalizer<SharedResource> _L;

    public KnowledgeModel(KnowledgePackService packs, IStringLocalizer<SharedResource> L)
    {
        _packs = packs;
        _L = L;
        // These defaults keep the view's properties filled on every path, including the early
        // return when the page is not allowed.
        StarterPacks = [];
        Choice = ExportChoice.Everything;
        PackName = "";
    }

    public bool Allowed { get; private set; }
    public IReadOnlyList<string> StarterPacks { get; private set; }

    public ExportPlan? Export { get; private set; }
    public ExportChoice Choice { get; private set; }
    public string PackName { get; private set; }

    public ImportPlan? Import { get; private set; }
    public string? Token { get; private set; }
    public string? ImportError { get; private set; }

    public async Task<IActionResult> OnGetAsync(string? step, CancellationToken ct)
    {
        if (!await LoadAsync(ct))
            return Page();
        // Any other step value, or none, shows the page without an export preview. The export step
        // previews everything under the localized default name.
        if (step == "export")
        {
            PackName = _L["Knowledge pack"];
            Export = await _packs.PlanExportAsync(ExportChoice.Everything, PackName, ct);
        }
        return Page();
    }

    public async Task<IActionResult> OnPostExportPreviewAsync(string[] part, string[] sender, string[] off, string? name,
        CancellationToken ct)
    {
        if (!await LoadAsync(ct))
            return StatusCode(403);
        // The ticked checkboxes arrive as parallel string arrays, and ChoiceOf turns them into
        // sets.
        Choice = ChoiceOf(part, sender, off);
        PackName = KnowledgePackService.CleanName(name);
        Export = await _packs.PlanExportAsync(Choice, PackName, ct);
        return Page();
    }

    public async Task<IActionResult> OnPostExportAsync(string[] part, string[] sender, string[] off, string? name,
        CancellationToken ct)
    {
        if (!await LoadAsync(ct))
            return StatusCode(403);
        Choice = ChoiceOf(part, sender, off);
        PackName = KnowledgePackService.CleanName(name);
        (byte[]? file, string? fileName, ExportPlan plan) = await _packs.ExportAsync(Choice, PackName, ct);
        // A null file means the service built no pack, so its plan is shown on the page instead of
        // starting a download.
        if (file is null)
        {
            Export = plan;
            return Page();
        }
        return File(file, "application/zip", fileName!);
    }

    public async Task<IActionResult> OnPostUploadAsync(IFormFile file, CancellationToken ct)
    {
        if (!await LoadAsync(ct))
            return StatusCode(403);
        // The limit is 10485760 bytes, or 10 MiB. A 10485761-byte upload gets "too_large". A
        // missing or empty upload gets "not_a_pack", which Problem maps to its default message.
        if (file is null || file.Length == 0 || file.Length > 10485760L)
        {
            ImportError = file is null || file.Length == 0 ? Problem("not_a_pack") : Problem("too_large");
            return Page();
        }
        // The whole upload is buffered in memory, which the size check above bounds.
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer, ct);
        await PreviewAsync(buffer.ToArray(), ct);
        return Page();
    }

    public async Task<IActionResult> OnPostStarterAsync(string file, CancellationToken ct)
    {
        if (!await LoadAsync(ct))
            return StatusCode(403);
        // A null result means there is no starter pack under that name, and it is reported as
        // "gone".
        byte[]? pack = await _packs.StarterPackAsync(file, ct);
        if (pack is null)
        {
            ImportError = Problem("gone");
            return Page();
        }
        await PreviewAsync(pack, ct);
        return Page();
    }

    public async Task<IActionResult> OnPostApplyAsync(string? token, string mode, CancellationToken ct)
    {
        if (!await LoadAsync(ct))
            return StatusCode(403);
        // A null or unknown token gives null bytes and the "gone" message.
        byte[]? bytes = await _packs.ReceivedAsync(token, ct);
        if (bytes is null)
        {
            ImportError = Problem("gone");
            return Page();
        }
        KnowledgePack pack;
        try
        {
            // Only the raw bytes were kept, so the pack is read again here, and a read failure
            // reports its own code.
            pack = KnowledgePackFile.Read(bytes);
        }
        catch (KnowledgePackException exception)
        {
            ImportError = Problem(exception.Code);
            return Page();
        }
        // The plan is computed again here rather than reused from the preview.
        var plan = await _packs.PlanImportAsync(pack, ct);
        // Any mode other than exactly "overwrite" is passed as false.
        ImportResult result = await _packs.ApplyAsync(plan, mode == "overwrite", ct);
        // The token is forgotten only after ApplyAsync returns. The earlier error returns leave it
        // in place.
        _packs.Forget(token!);
        TempData["Message"] = _L["Imported: {0} added, {1} overwritten, {2} kept as they were, {3} already the same.",
            result.Added, result.Overwritten, result.Kept, result.Same].Value;
        TempData["KnowledgeImported"] = await _packs.HasExamplesAsync(ct) ? "examples" : "done";
        // Redirecting after the post lets a page refresh repeat the GET instead of the import.
        return RedirectToPage();
    }

    private async Task PreviewAsync(byte[] content, CancellationToken ct)
    {
        try
        {
            var pack = KnowledgePackFile.Read(content);
            Import = await _packs.PlanImportAsync(pack, ct);
            // The bytes are kept only after both reading and planning succeed. A pack that throws
            // leaves Import and Token null and sets ImportError instead.
            Token = await _packs.KeepAsync(content, ct);
        }
        catch (KnowledgePackException exception)
        {
            ImportError = Problem(exception.Code);
        }
    }

    private async Task<bool> LoadAsync(CancellationToken ct)
    {
        Allowed = await _packs.AllowedAsync(ct);
        StarterPacks = Allowed ? _packs.StarterPacks() : [];
        return Allowed;
    }

    /// <summary>
    /// Null arrays become empty sets. Duplicate entries collapse, and matching is ordinal, so case
    /// counts.
    /// </summary>
    private static ExportChoice ChoiceOf(string[]? part, string[]? sender, string[]? off) => new(
        true,
        (part ?? []).ToHashSet(StringComparer.Ordinal),
        (sender ?? []).ToHashSet(StringComparer.Ordinal),
        (off ?? []).ToHashSet(StringComparer.Ordinal));

    /// <summary>
    /// Codes not listed here, such as "not_a_pack", get the default message.
    /// </summary>
    public string Problem(string code) => code switch
    {
        "too_large" => _L["The pack is too large."],
        "newer_format" => _L["This pack was made by a newer version of the portal. Update this portal first."],
        "checksum" => _L["The pack was changed after it was made (a checksum does not match). It is not used."],
        "gone" => _L["The pack is no longer available. Choose it again."],
        _ => _L["This is not a knowledge pack."]
    };

    public string Refusal(string code) => code switch
    {
        "client_bound" => _L["about a client or person"],
        "unknown_kind" => _L["kind of document not known here"],
        "missing_link" => _L["belongs to a variant that is not in the pack"],
        "duplicate" => _L["twice in the pack"],
        "nothing_learned" => _L["nothing learned in it"],
        "unknown_rule" => _L["a rule this version does not know"],
        _ => _L["not readable"]
    };

    /// <summary>
    /// Any hit kind other than the three listed is treated as a name found in this portal. A null
    /// name shows as empty quotes.
    /// </summary>
    public string Hit(ScanHit hit) => hit.Kind switch
    {
        "bsn" => _L["looks like a BSN"],
        "iban" => _L["holds an IBAN"],
        "email" => _L["holds an email address"],
        _ => _L["holds the name \"{0}\" from your portal", hit.Name ?? ""]
    };
}
