using CustomerPortal.Data;
using CustomerPortal.Services.Backup;
using CustomerPortal.Services;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using static CustomerPortal.Services.Branding.BrandedEmail;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// The reveal state of the backup password, kept in the portal configuration: who made it and when,
/// the link mailed to the owners, who looked at it, when the reminder went out and who confirmed
/// saving it.
/// </summary>
public sealed record PasswordRevealState(
    DateTimeOffset CreatedUtc,
    Guid? CreatedByUserId,
    string CreatedBy,
    string Link,
    DateTimeOffset? ViewedUtc = null,
    string? ViewedBy = null,
    DateTimeOffset? ReminderUtc = null,
    DateTimeOffset? SavedUtc = null,
    string? SavedBy = null)
{
    public bool Viewed => ViewedUtc is not null;
    public bool Saved => SavedUtc is not null;
}

/// <summary>
/// The recovery sheet content for saving or printing. Shown once, each time a new password goes out.
/// </summary>
public sealed record RecoverySheet(
    string Password,
    DateTimeOffset CreatedUtc,
    Guid InstallationId,
    string OfficeName,
    string PortalName);

/// <summary>
/// Backup password reveal. The password itself never goes by mail - only a link to the portal's own
/// page (<see cref="PagePath"/>), where <see cref="ShowOnceAsync"/> reveals it once and records who
/// looked at it and when. <see cref="ConfirmSavedAsync"/> records that the owner has saved it.
/// </summary>
public class BackupPasswordReveal
{
    private readonly AppDbContext db;
    private readonly BackupSettingsStore store;
    private readonly BackupMail mail;
    private readonly AuditLog audit;
    private readonly BrandingCache branding;
    private readonly IServiceProvider services;
    private readonly TimeProvider clock;
    private readonly IStringLocalizer<SharedResource> L;

    /// <summary>
    /// Measured from CreatedUtc, not from when the mail was queued.
    /// </summary>
    public static readonly TimeSpan RemindAfter = TimeSpan.FromDays(7);

    public const string PagePath = "/Admin/Backup/Password";

    public BackupPasswordReveal(AppDbContext db, BackupSettingsStore store, BackupMail mail,
                                AuditLog audit, BrandingCache branding,
                                IServiceProvider services, TimeProvider clock,
                                IStringLocalizer<SharedResource> L)
    {
        this.db = db;
        this.store = store;
        this.mail = mail;
        this.audit = audit;
        this.branding = branding;
        this.services = services;
        this.clock = clock;
        this.L = L;
    }

    /// <summary>The current reveal state, or null when none has been made.</summary>
    public async Task<PasswordRevealState?> GetAsync(CancellationToken ct = default)
    {
        // The same key is written by SetAsync. Both must stay equal, or states are lost.
        var raw = await store.GetValueAsync("Backup:PasswordReveal", ct);
        if (string.IsNullOrEmpty(raw)) return null;
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<PasswordRevealState>(raw);
        }
        catch (System.Text.Json.JsonException)
        {
            // An unreadable state is treated as "no state". The next password creation rewrites it.
            return null;
        }
    }

    /// <summary>
    /// A null state clears the stored value rather than writing the JSON literal null.
    /// </summary>
    private Task SetAsync(PasswordRevealState? state, CancellationToken ct) =>
        store.SetValueAsync("Backup:PasswordReveal",
            state is null ? null : System.Text.Json.JsonSerializer.Serialize(state),
            ct);

    /// <summary>
    /// Records a fresh password and mails the owners a link to look at it. The password is NOT in the
    /// mail: only the link. Returns the number of mails queued.
    /// </summary>
    public async Task<int> StartAsync(Guid userId, string userName, string link, CancellationToken ct = default)
    {
        // A fresh state replaces any earlier one, so the viewed, saved and reminder marks reset
        // and the new password can be shown once again.
        await SetAsync(new PasswordRevealState(
            CreatedUtc: clock.GetUtcNow(),
            CreatedByUserId: userId,
            CreatedBy: userName,
            Link: link), ct);

        // The link is mailed, never the password. The count is of queued mails, so zero means no
        // owner was reached while the state still records the link.
        var sent = await this.mail.QueueToOwnersAsync(portalName => Mail(portalName, link, userName, false), ct);
        this.audit.Add("backup.password_link_sent", targetType: "Backup", data: new { sendCount = sent });
        // The audit entry is only added to the context, so it is lost unless this save runs.
        await this.db.SaveChangesAsync(ct);
        return sent;
    }

    /// <summary>The mail text for the password link (initial notice and the reminder).</summary>
    private (string Subject, string Body) Mail(
        string portalName, string link, string? by, bool reminder) =>
        (
            reminder
                ? L["{0}: reminder, keep the backup password safe", portalName]
                : L["{0}: keep the new backup password safe", portalName],
            (reminder
                ? L["Nobody has looked at the backup password of {0} yet. Without it the backups can't be opened after a disaster.", portalName]
                : L["{0} made a new backup password for {1}.", by ?? "?", portalName]) + "\n\n" +
            L["For safety the password is not in this email. Select the button, sign in with two-step verification and look at it once. Print the recovery sheet and keep it in a safe place away from the server."] + "\n" +
            Button(L["Show the backup password"], link) + "\n\n" +
            L["The password is shown only once, to one owner. Then select \"I have kept it\"."] + "\n\n" +
            L["Button not working? Copy this address into your browser:"] + "\n" + link);

    /// <summary>
    /// Removes the reveal state from the portal configuration.
    /// </summary>
    public async Task ClearAsync(CancellationToken ct = default)
    {
        await SetAsync(null, ct);
    }

    /// <summary>
    /// Returns the password and the recovery sheet metadata, once. Returns null when there is no reveal
    /// state, the portal has no password, or the current one has already been revealed.
    /// </summary>
    public async Task<RecoverySheet?> ShowOnceAsync(
        Guid userId, string userName, CancellationToken ct = default)
    {
        var state = await GetAsync(ct);
        var settings = await store.GetAsync(ct);
        // Once ViewedUtc is set, later calls return null until StartAsync writes a fresh state. A
        // deleted password also yields null, even when the state is unviewed.
        if (state is null || state.Viewed || !settings.HasPassword) return null;

        // The view is recorded before the password is returned. If saving fails, the caller gets
        // an exception instead of the password, so an unrecorded reveal cannot happen here.
        await SetAsync(state with
        {
            ViewedUtc = clock.GetUtcNow(),
            ViewedBy = userName,
        }, ct);
        audit.Add("backup.password_viewed", targetType: "Backup",
            data: new { createdUtc = state.CreatedUtc, createdBy = state.CreatedBy });
        await db.SaveChangesAsync(ct);

        // The portal's name and the office name from the branding settings, the installation id from
        // the usage reporting service.
        var brand = (await branding.GetAsync(ct)).Settings;
        var installationId = await services.GetRequiredService<UsageReporting>().InstallationIdAsync(ct);
        // A blank office name falls back to the portal name, so the sheet always names something.
        var office = string.IsNullOrWhiteSpace(brand.CompanyName) ? brand.PortalName : brand.CompanyName;
        // HasPassword was checked above, so Password is expected to be set here.
        return new RecoverySheet(settings.Password!, state.CreatedUtc, installationId, office, brand.PortalName);
    }

    /// <summary>
    /// Confirms that the owner has saved the sheet somewhere safe. False when there is no reveal state
    /// or it is already confirmed.
    /// </summary>
    public async Task<bool> ConfirmSavedAsync(Guid userId, string userName, CancellationToken ct = default)
    {
        var state = await GetAsync(ct);
        // A save can be confirmed without a view. The audit records whether a view came first.
        if (state is null || state.Saved) return false;

        await SetAsync(state with
        {
            SavedUtc = clock.GetUtcNow(),
            SavedBy = userName,
        }, ct);
        audit.Add("backup.password_saved", targetType: "Backup",
            data: new { createdUtc = state.CreatedUtc, viewed = state.Viewed });
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Sends the reminder to the owners once, <see cref="RemindAfter"/> after the link went out, if the
    /// password has been neither viewed nor confirmed as saved. Marks the state as reminded so that no
    /// further ones are made. Returns true when a reminder went out.
    /// </summary>
    public async Task<bool> RemindIfDueAsync(CancellationToken ct = default)
    {
        var state = await GetAsync(ct);
        // Checks run cheapest first. The reminder is due only when every flag is clear and at
        // least RemindAfter has passed: made at day 0, a call at day 6.9 does nothing and one at
        // day 7 sends.
        if (state is null || state.Viewed || state.Saved || state.ReminderUtc is not null ||
            clock.GetUtcNow() - state.CreatedUtc < RemindAfter) return false;

        // The reminder time is stored before mailing, so a failed or repeated run never sends a
        // second reminder. If queueing fails after this, that reminder is lost.
        await SetAsync(state with { ReminderUtc = clock.GetUtcNow() }, ct);
        // The stored Link and CreatedBy are reused, so the reminder points at the same page as the
        // first mail.
        var sent = await mail.QueueToOwnersAsync(portalName => Mail(portalName, state.Link, state.CreatedBy, true), ct);
        audit.Add("backup.password_reminder_sent", actor: "system", targetType: "Backup",
            data: new { sendCount = sent, createdUtc = state.CreatedUtc });
        await db.SaveChangesAsync(ct);
        return true;
    }
}
