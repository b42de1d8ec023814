using System.Text.Json;
using System.Text.Json.Serialization;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Where each review's dossier PDF is kept.
///
/// The PDF is made from the snapshot in the database – so a review signed three
/// years ago on the old questionnaire still produces the file it was signed as,
/// and everything in it belongs to the same setting of the app.
///
/// It goes into the company's own SharePoint site, into a folder called Wwft,
/// and the portal keeps where it put it, in a status setting per review.
///
/// SharePoint or the path to it not being available is not an error the
/// customer causes: the dossier is recorded as failed and tried again later.
/// </summary>
public class WwftDossiers(
    AppDbContext db,
    GraphConnector connector,
    MicrosoftSettingsStore microsoft,
    SharePointFiles files,
    WwftSettingsStore settings,
    AuditLog audit,
    LanguageSettings languages,
    BrandingCache branding,
    WwftOrganograms organograms,
    IStringLocalizer<SharedResource> L,
    TimeProvider clock,
    ILogger<WwftDossiers> logger)
{
    /// <summary>
    /// The subfolder of the company's SharePoint site the dossiers are written in.
    /// </summary>
    public const string FolderName = "Wwft";

    /// <summary>
    /// Every dossier status lives in the settings table under this prefix; RetryFailedAsync finds
    /// them by it, so changing it orphans the existing statuses.
    /// </summary>
    public const string StatusPrefix = "WwftDossier:";

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, the form RetryFailedAsync parses back
    /// with TryParseExact.
    /// </summary>
    public static string StatusKey(Guid reviewId) => StatusPrefix + reviewId.ToString("N");

    /// <summary>
    /// What SharePoint calls the PDF – AMLR or Wwft by the review's regime, with
    /// the date shown in local time, so a review signed on 1 May at 00:30 is
    /// filed on 1 May and not on 30 April.
    /// </summary>
    public static string FileName(WwftReview review)
        => $"{(ComplianceRegimes.Parse(review.Regime) == ComplianceRegime.Amlr ? "AMLR" : FolderName)}-dossier {TimeZoneInfo.ConvertTime(review.CompletedAt, TimeZoneInfo.Local):yyyy-MM-dd}.pdf";

    /// <summary>
    /// Whether the dossier can go anywhere. False with Microsoft 365 not set up
    /// or no drive chosen – in which case reviews are still recorded, there is
    /// just nothing for the «Wwft»-sticker to open.
    /// </summary>
    public async Task<bool> SharePointConfiguredAsync(CancellationToken ct = default)
        => (await microsoft.GetAsync(ct)).IsComplete
           && !string.IsNullOrEmpty(await microsoft.GetValueAsync("Microsoft:DriveId", ct));

    /// <summary>
    /// Null when no status was ever saved or its JSON cannot be read.
    /// </summary>
    public async Task<WwftDossierStatus?> StatusAsync(Guid reviewId, CancellationToken ct = default)
        => Parse(await settings.GetValueAsync(StatusKey(reviewId), ct));

    /// <summary>
    /// The PDF a review became, and what it is called, or <c>null</c> when the
    /// review is not there. For when the dossier is not in SharePoint – there is
    /// nothing to link to – so the customer can still be given the file, by the
    /// portal itself: on the reviews page and in a signer's download list.
    /// </summary>
    public async Task<(byte[] Content, string FileName)?> BuildAsync(Guid reviewId, CancellationToken ct = default)
    {
        var review = await db.WwftReviews.AsNoTracking().SingleOrDefaultAsync(r => r.Id == reviewId, ct);
        // The file name is taken from the same review row the PDF was built from.
        return review is null ? null : (await BuildAsync(review, ct), FileName(review));
    }

    /// <summary>
    /// The PDF a review became. Everything from the snapshot – the questions as
    /// they were written then, the company on file then, who did it and when –
    /// in the language the company is addressed in, with the current branding.
    /// The history of reviews (see <see cref="WwftDossierPdf.PastReview"/>) is
    /// cut at the date of this review: a later review does not appear in it.
    /// </summary>
    private async Task<byte[]> BuildAsync(WwftReview review, CancellationToken ct)
    {
        // Null when the customer is gone or has no preference; the language settings then choose
        // the language.
        var howTheyAreToBeAddressed = await db.Customers.AsNoTracking()
            .Where(c => c.Id == review.CustomerId).Select(c => c.PreferredLanguage).SingleOrDefaultAsync(ct);
        var language = await languages.ForAsync(ct, howTheyAreToBeAddressed);

        var brand = await branding.GetAsync(ct);

        // This company's reviews up to and including this one, newest first,
        // with what was known about their risk and their next review date then.
        var history = (await db.WwftReviews.AsNoTracking()
                .Where(r => r.CustomerId == review.CustomerId)
                .Select(r => new WwftDossierPdf.PastReview(r.Id, r.CompletedAt, r.CompletedByName, r.RiskLevel, r.NextReviewDate))
                .ToListAsync(ct))
            .Where(r => r.CompletedAt <= review.CompletedAt)
            .OrderByDescending(r => r.CompletedAt)
            .ToList();

        var snapshot = WwftSnapshot.Parse(review.SnapshotJson);
        // An organogram is looked up only when the snapshot has none of its own; when the snapshot
        // has one, structure stays null.
        var structure = snapshot.Structure is not null ? null
            : await organograms.CurrentAsync(review.CustomerId, snapshot,
                ComplianceRegimes.Parse(snapshot.Regime ?? review.Regime), ct);
        // The culture is switched only for the synchronous PDF build below, after every await, and
        // is restored when the scope is disposed.
        using var _ = CultureScope.Use(language);

        return WwftDossierPdf.Build(review, snapshot, WwftDossierPdf.BrandOf(brand), clock.GetUtcNow(), L, history, structure);
    }

    /// <summary>
    /// Makes the customer's dossier PDF out of a review, puts it in the company's
    /// own SharePoint under <c>Wwft</c>, and records where it went.
    ///
    /// Whatever goes wrong – SharePoint down, the company deleted, a fresh
    /// consent for Microsoft – <b>the review is still recorded</b>; the dossier
    /// is only marked failed, and <see cref="RetryFailedAsync"/> tries again later.
    /// A dossier already <see cref="WwftDossierState.Uploaded"/> with an
    /// <c>ItemId</c> is left as it is.
    /// </summary>
    public async Task<WwftDossierStatus> UploadAsync(Guid reviewId, string? actorName = null, CancellationToken ct = default)
    {
        var status = await StatusAsync(reviewId, ct) ?? new();
        var review = await db.WwftReviews.AsNoTracking().SingleOrDefaultAsync(r => r.Id == reviewId, ct);
        // An Uploaded state without an ItemId does not stop a new upload, so only a dossier with a
        // known SharePoint item is treated as done.
        if (review is null || (status.State == WwftDossierState.Uploaded && status.ItemId is not null))
            return status;

        // The time is stamped before the configuration check, so a NotConfigured status also
        // records when it was last looked at.
        status.At = clock.GetUtcNow();
        // NotConfigured is not Failed, so RetryFailedAsync never picks these up; they are uploaded
        // only when UploadAsync is called again.
        if (!await SharePointConfiguredAsync(ct))
        {
            status.State = WwftDossierState.NotConfigured; status.Error = null;
            await SaveAsync(reviewId, status, ct);
            return status;
        }

        // Attempts count only real tries at SharePoint; a review refused for want of configuration
        // leaves the count as it was.
        status.Attempts++;

        var fileName = FileName(review);
        try
        {
            // Throwing InvalidOperationException lets the filter below record a deleted company as
            // a failure with the same message as an unreachable SharePoint.
            if (!await db.Customers.AnyAsync(c => c.Id == review.CustomerId, ct))
                throw new InvalidOperationException("The company no longer exists.");

            var content = await BuildAsync(review, ct);

            var connection  = await connector.ConnectAsync(ct, true);
            var folder     = await files.SubfolderAsync(connection, review.CustomerId, FolderName, ct);
            var file   = await files.UploadAsync(connection, folder, fileName, content, ct);

            status.State    = WwftDossierState.Uploaded;
            status.FileName = file.Name;
            status.ItemId   = file.Id;
            status.WebUrl   = file.WebUrl;
            status.Error    = null;

            audit.Add("wwft.dossier_uploaded", review.CustomerId, "WwftReview", review.Id.ToString(),
                new { Folder = FolderName, file.Name, Bytes = content.Length }, actor: actorName);
        }
        catch (GraphNotReadyException ex)
        {
            logger.LogWarning("WWFT dossier {ReviewId} not saved in SharePoint: {Message}", review.Id, ex.Message);
            Failed(status, review, "Microsoft 365 is not set up far enough to save files in SharePoint.", actorName);
        }
        catch (GraphException ex)
        {
            logger.LogWarning("SharePoint refused WWFT dossier {ReviewId}: {Status} {Code}", review.Id, (int)ex.Status, ex.Code);
            Failed(status, review, "SharePoint did not accept the dossier.", actorName);
        }
        catch (JsonException ex)
        {
            // The snapshot in the database cannot be read – not something a
            // retry will mend.
            logger.LogError(ex, "The snapshot of WWFT review {ReviewId} could not be read.", review.Id);
            Failed(status, review, "The dossier could not be made from the recorded review.", actorName);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            logger.LogWarning("Saving WWFT dossier {ReviewId} in SharePoint failed: {Message}", review.Id, ex.Message);
            Failed(status, review, "SharePoint could not be reached.", actorName);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Saving WWFT dossier {ReviewId} in SharePoint failed.", review.Id);
            Failed(status, review, "The dossier could not be put in SharePoint.", actorName);
        }

        await SaveAsync(reviewId, status, ct);
        return status;
    }

    private void Failed(WwftDossierStatus status, WwftReview review, string error, string? actorName)
    {
        status.State = WwftDossierState.Failed;
        status.Error = error;

        audit.Add("wwft.dossier_upload_failed", review.CustomerId, "WwftReview", review.Id.ToString(),
            new { Folder = FolderName, error, status.Attempts }, actor: actorName);
    }

    /// <summary>
    /// Tries again every review whose dossier failed, oldest first.
    /// </summary>
    public async Task<int> RetryFailedAsync(CancellationToken ct = default)
    {
        // Keys are matched by prefix in the database, while the state is read from JSON in memory.
        // A value that cannot be parsed or a key without a 32-digit "N" Guid is dropped, not
        // retried.
        var failed = (await db.Settings.AsNoTracking()
                .Where(s => s.Key.StartsWith(StatusPrefix)).Select(s => new { s.Key, s.Value }).ToListAsync(ct))
            .Where(r => Parse(r.Value)?.State is WwftDossierState.Failed)
            .Select(r => Guid.TryParseExact(r.Key[StatusPrefix.Length..], "N", out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty).ToList();

        // Reviews of companies that have since been deleted are skipped.
        var pending = await db.WwftReviews.AsNoTracking()
            .Where(r => failed.Contains(r.Id) && db.Customers.Any(c => c.Id == r.CustomerId))
            .OrderBy(r => r.CompletedAt)
            .Select(r => r.Id)
            .ToListAsync(ct);

        // Reviews are done one after another with the same context, because UploadAsync calls
        // SaveChangesAsync on it each time.
        var done = 0;
        foreach (var id in pending)
        {
            // Each retry runs through UploadAsync, so it saves its own status and audit entry; the
            // count returned is only the reviews that ended Uploaded.
            if ((await UploadAsync(id, "system", ct)).State is WwftDossierState.Uploaded)
                done++;
        }
        return done;
    }

    /// <summary>
    /// Deletes the status for reviews being removed by a GDPR erase. The PDF
    /// itself is in the customer's SharePoint, so it is not ours to delete.
    /// Saving is the caller's business.
    /// </summary>
    public async Task ForgetAsync(IReadOnlyCollection<Guid> reviewIds, CancellationToken ct = default)
    {
        var keys = reviewIds.Select(StatusKey).ToList();
        // Only marks the rows for removal; nothing is written until the caller saves the context.
        db.Settings.RemoveRange(await db.Settings.Where(s => keys.Contains(s.Key)).ToListAsync(ct));
    }

    private async Task SaveAsync(Guid reviewId, WwftDossierStatus status, CancellationToken ct)
    {
        // The status is saved as JSON with string enum names, and SaveChangesAsync also commits
        // any audit entries added during the upload.
        await settings.SetAsync(StatusKey(reviewId), JsonSerializer.Serialize(status, StatusJson), null, false, ct);
        await db.SaveChangesAsync(ct);
    }

    private static WwftDossierStatus? Parse(string? json)
    {
        if (string.IsNullOrEmpty(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<WwftDossierStatus>(json, StatusJson);
        }
        catch (JsonException)
        {
            // A damaged status reads as no status, so UploadAsync starts over with a fresh one and
            // Attempts at zero.
            return null;
        }
    }

    /// <summary>
    /// Web defaults make property names camelCase and case-insensitive on reading; enums are stored
    /// by name, so renaming a state makes older statuses unreadable.
    /// </summary>
    private static readonly JsonSerializerOptions StatusJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
}
