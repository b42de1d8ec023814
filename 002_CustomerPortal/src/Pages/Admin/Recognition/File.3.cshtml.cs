using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using CustomerPortal.Services;
using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Pages.Admin.Recognition;

/// <summary>
/// Admin reviews one learned file: the picture with any box drawn on it
/// live, what each edge scored on the picture, and controls to correct the
/// box and to confirm what the file is — those confirmations are what grows
/// the vocabulary.
/// </summary>
[Authorize(Policy = AdminUi.Policy)]
public class FileModel(
    RecognitionService svc,
    WwftNumbers numbers,
    CryptoService crypto,
    AuditService audit) : PageModel
{
    public LearnedFile? File { get; private set; }

    /// <summary>The ventures available for alteration resolution.</summary>
    public List<WwftNumberInfo> Ventures { get; private set; } = [];

    /// <summary>The holders, so an alteration can be applied to all of them.</summary>
    public List<AdminHolderChoice> Holders { get; private set; } = [];

    /// <summary>A fresh reading just taken with a chosen box, echoed back so
    /// saving confirms what was shown.</summary>
    public PictureEdit? Edit { get; private set; }

    /// <summary>The data form pre-filled with the values this file shows:
    /// learned ones for a teach document, read facts for an ID.</summary>
    public List<(string Key, string Label, string Value)> Proposed { get; private set; } = [];

    public async Task OnGetAsync(Guid id)
    {
        ViewData["Nav"] = "Recognition";
        File = await svc.GetFileAsync(id);
        // A missing file leaves File null, and the view then shows its not-found notice instead of
        // a 404.
        if (File is null)
        {
            return;
        }

        await LoadChoicesAsync();
        BuildForm();
    }

    /// <summary>Assemble the form rows from the ID read plus every confirmed
    /// teach: ID facts come first (the same numbers the admin verifies),
    /// then each taught field once, filled only where it holds a value.</summary>
    private void BuildForm()
    {
        // ID facts replace the list so they come first. For other files the list starts empty and
        // holds only taught fields.
        if (File!.IdTeach)
        {
            Proposed = [("document_type", View("Which ID it is — passport, identity card or licence"),
                File.Info.DocumentType ?? ""),
            ("document_number", View("Document number"), File.Info.DocumentNumber ?? ""),
            ("county_code", View("Issuing country, two letters"), File.Info.CountryCode ?? ""),
            ("expiry_date", View("Expiry date (YYYY-MM-DD)"), File.Info.ExpiryDate ?? ""),
            ("full_name", View("Full name"), File.Info.FullName ?? ""),
            ("gender", View("Sex (M or F)"), File.Info.Gender ?? "")];
        }

        // Each taught field exactly once, even when several spots were taught.
        Proposed.AddRange(File.Fields.Select(f => f.Key).Distinct()
            .Select(k => (k, RecognitionView.FactLabel(k, L),
                File.Info.Fields?.GetValueOrDefault(k) ?? "")));
    }

    /// <summary>The localised text of a form row's label.</summary>
    private string View(string english) => L[english];

    /// <summary>Load the ventures and holders offered in the forms.</summary>
    private async Task LoadChoicesAsync()
    {
        Ventures = await numbers.GetListAsync();
        // Holders are offered only when a number is known; otherwise the list stays empty.
        if (File!.Number is not null)
        {
            Holders = crypto.EncryptedFields
                .Where(f => f.VentureId == File.Number.VentureId).Select(f => f.Holder)
                .Distinct().OrderBy(n => n)
                .Select(n => new AdminHolderChoice(n, File.Number.VentureId, n))
                .ToList();
        }
    }

    /// <summary>Correct the box: <c>reset</c> discards the edit; otherwise
    /// the posted rectangle (to two decimals) is stored.</summary>
    public async Task<IActionResult> OnPostSetBoxAsync(Guid id)
    {
        // Box parts are parsed with the invariant culture, matching the view's Num, so "0.5" reads
        // as one half whatever the server locale.
        var posted = new PictureEdit(
            F("turn"),
            F("angle"),
            F("x"),
            F("y"),
            F("w"),
            F("h"));
        // Only a posted "reset" of "true" skips storing, so no new box is saved; the same flash
        // and redirect still follow.
        if (!Request.Form["reset"].Contains("true"))
        {
            if (posted.X is null || posted.Y is null || posted.W is null || posted.H is null)
            {
                return BadRequest();
            }

            // Each edge is rounded to two decimals (0.12345 is stored as 0.12), and a missing turn
            // is stored as 0.
            await svc.SetManualEditAsync(id, new ManualCrop(
                Math.Round(posted.X!.Value, 2), Math.Round(posted.Y!.Value, 2),
                Math.Round(posted.W!.Value, 2), Math.Round(posted.H!.Value, 2),
                Turn: posted.Turn ?? 0));
        }

        await FlashAsync((string)L["The box was corrected."]);
        // Redirecting after the post keeps a browser refresh from submitting the box again.
        return RedirectToPage(null, new { id });
    }

    /// <summary>A missing or unparseable box part reads as null (not
    /// provided).</summary>
    private double? F(string key)
        => double.TryParse(Request.Form[key], System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v
            : null;

    /// <summary>Re-read with the box currently shown (or the whole picture),
    /// showing the reading's result without saving it.</summary>
    public async Task<IActionResult> OnPostReprocessAsync(Guid id)
    {
        var file = await svc.GetFileAsync(id);
        if (file is null)
        {
            return NotFound();
        }

        var edit = new PictureEdit(F("turn"), F("angle"), F("x"), F("y"), F("w"), F("h"));
        if (Request.Form["reset"].Contains("true"))
        {
            edit = new PictureEdit();
        }

        // A null reading becomes an empty list, so the verdict below comes out as Unreadable
        // rather than failing.
        var reading = await svc.ReprocessAsync(file.Picture, edit) ?? [];
        // This is an in-memory copy shown on the page, and nothing is stored. It stays Unresolved
        // only while some read candidate was accepted.
        File = file with
        {
            Reading = reading,
            Preview = file.Preview,
            Source = Source.Reprocessed,
            Verdict = reading.Any(c => c.Accepted) ? Verdict.Unresolved : Verdict.Unreadable,
        };
        // The box is echoed back so the view can post the same values to SetBox when the admin
        // saves this reading.
        Edit = edit;
        // This handler returns the page rather than redirecting, so the choices and the form must
        // be rebuilt for this request.
        await LoadChoicesAsync();
        BuildForm();
        return Page();
    }

    /// <summary>The admin's take on what the file is: an existing number at
    /// a holder, or a fresh number of a known type.</summary>
    public async Task<IActionResult> OnPostResolveAsync(Guid id)
    {
        var kind = Request.Form["kind"].FirstOrDefault();
        // Only "existing" sends a number, holder and venture. Any other kind, including none, is
        // sent as a fresh type of a venture.
        var answer = kind == "existing"
            ? new LearningAnswer(null, null, Request.Form["number"].FirstOrDefault(),
                Request.Form["holder"].FirstOrDefault(), Request.Form["venture"].FirstOrDefault())
            : new LearningAnswer(Request.Form["venture"].FirstOrDefault(),
                Request.Form["documentType"].FirstOrDefault(), null, null, null);
        var ok = await svc.ResolveAsync(id, answer);
        await FlashAsync(ok
            ? (string)L["Noted — this is what future copies of it will recognise."]
            : (string)L["Tell what kind of document it is first."]);
        return RedirectToPage(null, new { id });
    }

    /// <summary>Confirm the data the file shows — the learned fields, or the
    /// read ID facts — now that they can be verified against the picture.</summary>
    public async Task<IActionResult> OnPostTaughtAsync(Guid id)
    {
        // Only the first value of each key is kept, and a key without a value becomes "", which
        // the check below counts as unfilled.
        var all = Request.Form.ToDictionary(x => x.Key, x => x.Value.FirstOrDefault() ?? "");
        // The repeat choices are read separately because the dictionary above keeps only one value
        // per key.
        var repeatKinds = Request.Form["repeat"].Select(v => v ?? "").ToList();
        await svc.ConfirmTaughtAsync(id, all, repeatKinds);
        // The file is reloaded after confirming so the message reflects the number source as it
        // stands now.
        var file = await svc.GetFileAsync(id);
        await FlashAsync(file?.Number?.Source == "learned" && all.Values.All(v => v != "")
            ? (string)L["Confirmed — the next copy of this will fill this in all by itself."]
            : (string)L["Noted — fill in the rest once you can read it here."]);
        return RedirectToPage(null, new { id });
    }
}

/// <summary>A holder offered in the alteration form.</summary>
public record AdminHolderChoice(string Name, Guid VentureId, string Label);
