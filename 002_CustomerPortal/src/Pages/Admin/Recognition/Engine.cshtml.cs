/*
 * Backs the admin page for the recognition engine. GET reads the OCR engine status and the stored
 * settings. Each POST handler is limited to the Owner role, then either saves settings and wakes
 * the recognition signal, or starts, toggles, scopes or removes the PaddleOCR install. PaddleOCR
 * changes are written to the audit log and committed with db.SaveChanges. Every POST ends in a
 * redirect, and the PaddleOCR actions land on the "paddleocr" fragment.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Recognition;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.Recognition;

[Authorize(Policy = "Admin")]
public class EngineModel : PageModel
{
    private readonly AppDbContext db;
    private readonly RecognitionSettingsStore store;
    private readonly IOcrEngine ocr;
    private readonly RecognitionSignal signal;
    private readonly PaddleOcrInstall paddle;
    private readonly AuditLog audit;
    private readonly IStringLocalizer<SharedResource> L;
    private readonly ReadHelperPool reader;

    public EngineModel(AppDbContext db,
        RecognitionSettingsStore store,
        IOcrEngine ocr,
        RecognitionSignal signal,
        PaddleOcrInstall paddle,
        AuditLog audit,
        IStringLocalizer<SharedResource> L,
        ReadHelperPool reader)
    {
        this.db = db;
        this.store = store;
        this.ocr = ocr;
        this.signal = signal;
        this.paddle = paddle;
        this.audit = audit;
        this.L = L;
        this.reader = reader;
        // Starts non-null so the bound property has a value before model binding or LoadAsync
        // runs.
        Settings = new RecognitionSettings();
    }

    [BindProperty]
    public RecognitionSettings Settings { get; set; }

    public OcrEngineStatus Ocr { get; private set; } = default!;

    public bool IsOwner => User.IsInRole("Owner");

    public PaddleOcrState Paddle => paddle.State();

    public ReadHelperStats Reader => reader.Stats();

    public bool PaddleUsable => ocr is not UnavailableOcrEngine;

    /// <summary>
    /// Shown only when Dutch OCR data is missing and the engine is not the unavailable placeholder.
    /// </summary>
    public bool ShowOcrLanguageCard => !Ocr.DutchInstalled && ocr is not UnavailableOcrEngine;

    public async Task OnGetAsync()
    {
        await LoadAsync();
    }

    public async Task<IActionResult> OnPostSettingsAsync()
    {
        // The class policy admits any admin; this check limits writes to owners.
        if (!IsOwner) return Forbid();

        if (!ModelState.IsValid)
        {
            // keepSettings keeps the posted, invalid values so the form shows them with errors
            // instead of the stored ones.
            await LoadAsync(keepSettings: true);
            return Page();
        }

        // Guid.Parse throws if the name identifier claim is not a GUID; the ! assumes the claim is
        // present.
        var userId = Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
        await store.SaveAsync(Settings, userId);

        // Saving with recognition disabled does not wake the signal.
        if (Settings.Enabled) signal.Wake();

        // TempData carries the message across the redirect that follows.
        TempData["Message"] = L["Saved."].Value;
        return RedirectToPage();
    }

    public IActionResult OnGetScript()
    {
        return File(OcrLanguageScript.Content(), "application/octet-stream", "Install-OcrLanguage.ps1");
    }

    public IActionResult OnPostPaddleInstall()
    {
        if (!IsOwner) return Forbid();

        // Audit and save happen only when Start returns true.
        if (paddle.Start())
        {
            audit.Add("recognition.paddle_install", null, null, null, new
            {
                packages = PaddleOcrInstall.Packages.Select(p => p.Id + " " + p.Version),
                bytes = PaddleOcrInstall.DownloadBytes
            });
            db.SaveChanges();
        }

        return RedirectToPage(null, null, "paddleocr");
    }

    public IActionResult OnPostPaddleSwitch(bool on)
    {
        if (!IsOwner) return Forbid();

        paddle.SetEnabled(on);
        // The helper pool is recycled after every PaddleOCR change, including the all-documents
        // switch and uninstall.
        reader.Recycle();

        // Logs the effective state: on=true without an install records enabled=false.
        audit.Add("recognition.paddle_switched", null, null, null, new { enabled = on && paddle.Installed });
        db.SaveChanges();

        TempData["Message"] = L["Saved."].Value;
        return RedirectToPage(null, null, "paddleocr");
    }

    public IActionResult OnPostPaddleAllDocuments(bool all)
    {
        if (!IsOwner) return Forbid();

        paddle.SetAllDocuments(all);
        reader.Recycle();

        // Likewise, all=true while PaddleOCR is disabled records allDocuments=false.
        audit.Add("recognition.paddle_switched", null, null, null, new { allDocuments = all && paddle.Enabled });
        db.SaveChanges();

        TempData["Message"] = L["Saved."].Value;
        return RedirectToPage(null, null, "paddleocr");
    }

    public IActionResult OnPostPaddleUninstall()
    {
        if (!IsOwner) return Forbid();

        // Recycling runs before Uninstall, whether or not the removal then succeeds.
        reader.Recycle();
        if (paddle.Uninstall())
        {
            audit.Add("recognition.paddle_uninstall");
            db.SaveChanges();
            TempData["Message"] = L["PaddleOCR was removed."].Value;
        }

        return RedirectToPage(null, null, "paddleocr");
    }

    private async Task LoadAsync(bool keepSettings = false)
    {
        Ocr = ocr.Status();

        if (!keepSettings)
        {
            var s = await store.GetAsync();
            Settings = s;
        }
    }
}
