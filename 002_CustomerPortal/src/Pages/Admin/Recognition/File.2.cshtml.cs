using CustomerPortal.Data;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Tax;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.Recognition;

/// <summary>
/// The document page, doubling as the recognition REVIEW screen. The reviewer
/// corrects what was read and reclassifies a mistake; approving records that a
/// person reviewed the read - not that it is right (see RecognitionInfo).
/// </summary>
public partial class FileModel : PageModel
{
    /// <summary>
    /// Returns 404 both when the document is unknown and when its file is no longer on disk.
    /// </summary>
    public IActionResult OnGetThumb(Guid id)
        => (Doc?.Document is { } d && System.IO.File.Exists(d.FilePath))
            ? PhysicalFile(d.FilePath, d.ContentType) : NotFound();

    public async Task<IActionResult> OnPostReadNow(Guid id)
    {
        // The work runs only when InSlotAsync returns null. Any non-null result skips it, and the
        // redirect back to the page happens either way. The same gate guards every post handler
        // here.
        if (await InSlotAsync(id) is not { } err) await ReadNowAsync(id);
        return RedirectToPage(new { id });
    }

    // Apply / Retry: with recognition on, persist the form and re-read the scan.
    private async Task<IActionResult> OnPostRereadReviewedAsync(Guid id)
    {
        if (await InSlotAsync(id) is not { } err)
        {
            // Keep the pasted picture across the re-read; other picture edits apply
            // via Save picture / Detect again.
            var edit = LoadPictureEdit(Doc!.RecognitionJson);
            // A missing pasted picture is stored as an empty string rather than null.
            edit.PictureDataUrl = _PictureDataUrl ?? "";
            SavePictureEdit(edit);
            var fresh = await _recognizer!.ReadAndApplyAsync(
                Doc, await _developerMail.GetAsync(), User.Identity?.Name);
            // Replaces the whole stored recognition JSON with the new read, and it is saved even
            // when the read failed.
            Doc!.RecognitionJson = fresh.ToJson();
            await _db.SaveChangesAsync();
            // A failure with no error text gets the generic message; a failure with text shows
            // that text.
            StatusMessage = fresh.Failed
                ? string.IsNullOrWhiteSpace(fresh.Error)
                    ? L["Recognition failed; check the file or fill it in yourself."]
                    : L["Recognition failed: {0}", fresh.Error]
                : L["Applied edits and re-read the scan."];
        }
        return RedirectToPage(new { id });
    }

    /// <summary>
    /// Razor Pages binds only public handler methods, so this public wrapper is what routes the
    /// RereadReviewed handler to the private implementation.
    /// </summary>
    public async Task<IActionResult> OnPostRereadReviewed(Guid id)
        => await OnPostRereadReviewedAsync(id);

    // Save the picture edit (rotation + contrast). It re-renders the review page
    // without disturbing the detected fields; the picture routes re-render the
    // saved version.
    public async Task<IActionResult> OnPostPicture(Guid id)
    {
        if (await InSlotAsync(id) is not { } err) await SavePictureAsync(id);
        return RedirectToPage(new { id });
    }

    // Target the sharpness check at one corner the reviewer picks.
    public async Task<IActionResult> OnPostCorner(Guid id, string? corner)
    {
        if (await InSlotAsync(id) is not { } err)
        {
            var edits = LoadPictureEdit(Doc!.RecognitionJson);
            edits.Focus = corner;
            SavePictureEdit(edits);
        }
        return RedirectToPage(new { id });
    }

    // Draw a rectangle on the document to guide reading. Empty points = none.
    public async Task<IActionResult> OnPostTeachRegion(Guid id)
    {
        if (await InSlotAsync(id) is not { } err)
        {
            var info = RecognitionInfo.Parse(Doc!.RecognitionJson);
            info.Region = _RegionGuide;
            Doc.RecognitionJson = info.ToJson();
            await _db.SaveChangesAsync();
            StatusMessage = L["Guide region saved."];
        }
        return RedirectToPage(new { id });
    }

    // Teach: return the physical Recognition/Teaching/{Type}{suffix}.png
    // for this document's type (variant-aware), 404 if none.
    public IActionResult OnGetTeachImage(Guid id)
    {
        if (Doc == null) return NotFound();
        // Without a hint, the keyword part is passed as empty.
        var path = DocState.TeachImagePath(WebHostEnvironment, Doc.Type,
            _Hint?.TeachKeywords ?? "", Doc.TypeVariant);
        // A type with no teaching image gives 404.
        return path == null ? NotFound() : PhysicalFile(path, "image/png");
    }

    // Self-teaching: attach this scan to the type (and remembered keywords) so
    // identification gets it right next time.
    public async Task<IActionResult> OnPostTeach(Guid id)
    {
        if (await InSlotAsync(id) is not { } err)
        {
            // An unrecognised type name teaches nothing and sets no status message.
            if (IPortalRecognizer.TypeFor(_TeachType) is { } type)
            {
                await _recognizer!.TeachAsync(type,
                    RecognitionInfo.TeachVariant(type, _TeachVariant),
                    RecognitionInfo.TeachSender(_TeachSender),
                    CostCodes.TeachValue(_TeachCode));
                StatusMessage = L["Taught this as {0}.", _TeachType];
            }
        }
        return RedirectToPage(new { id });
    }

    // Teach the type, keywords and a region in one step (the reviewer's OCR can
    // misread a word, so teach the type directly here rather than via identification).
    public async Task<IActionResult> OnPostTeachGuide(Guid id)
    {
        if (await InSlotAsync(id) is not { } err)
        {
            if (IPortalRecognizer.TypeFor(_TeachType) is { } type)
            {
                _Hint = new TeachHint(type, _TeachKeywords, "");
                // Hint, region and registration run in this order, so the type reaches the picker
                // only after its hint and region have been stored.
                await DocState.SaveHintAsync(WebHostEnvironment, _Hint);
                // The region is keyed by type, not by this document.
                await DocState.SaveRegionAsync(WebHostEnvironment, type, _RegionGuide);
                // Worthwhile-for-identification gate satisfied -> register it so the
                // Custom-type picker offers it; the keywords identify a repeat scan.
                await CustomTypes(WebHostEnvironment).EnsureAsync(type);
                StatusMessage = L["Taught this as {0}.", _TeachType];
            }
        }
        return RedirectToPage(new { id });
    }

    // Confirm two id-card sides are one picture each (and which side of which item).
    public async Task<IActionResult> OnPostPair(Guid id)
    {
        if (await InSlotAsync(id) is not { } err)
        {
            RecognitionInfo.PairSides(Doc!, _PairKey, _PictureAngle);
            await _db.SaveChangesAsync();
            StatusMessage = L["Id card marked as paired front/back."];
        }
        return RedirectToPage(new { id });
    }

    // Detect which side of a single id card is shown (only asked when the card is
    // not evidently oriented), so the pair reads front then back.
    public async Task<IActionResult> OnPostSide(Guid id)
    {
        if (await InSlotAsync(id) is not { } err)
        {
            // Only scans whose file still exists on disk, and only when an angle was posted;
            // otherwise nothing changes and no status is shown.
            if (Doc!.Source == Source.Scan && !string.IsNullOrWhiteSpace(Doc.FilePath)
                && System.IO.File.Exists(Doc.FilePath) && _PictureAngle is { } s)
            {
                if (await FilePicture.CreateAsync(Doc.FilePath) is { } fp)
                {
                    var edit = LoadPictureEdit(Doc.RecognitionJson);
                    await fp.ApplySaveAsync((int)s, edit.Contrast, Doc.FilePath, edit.PictureDataUrl);
                    fp.Dispose();
                    // The cast truncates, so a posted 90.5 is stored as 90. The view treats any
                    // stored rotation other than 90, 180 or 270 as 0. The rotation is recorded
                    // only after ApplySaveAsync has rewritten the file.
                    edit.Rotation = (int)s;
                    SavePictureEdit(edit);
                }
                StatusMessage = L["Card side set."];
            }
        }
        return RedirectToPage(new { id });
    }

    // An id pair whose sides read a different document is corrected by moving one
    // side back out into its own document.
    public async Task<IActionResult> OnPostUnpair(Guid id, string? doc)
    {
        if (await InSlotAsync(id) is not { } err) await UnpairAsync(id, doc);
        return RedirectToPage(new { id });
    }

    // Switch the viewer between showing the original scan and the edited one.
    public IActionResult OnGetView(Guid id, string? v)
    {
        // Any value other than "original", including none, selects the edited view.
        _Bypass = v == "original";
        return RedirectToPage(new { id });
    }

}
