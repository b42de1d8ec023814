using System.ComponentModel.DataAnnotations;
using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.Uploads;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services;

/// <summary>How long things are kept before the purge takes them. 0 keeps forever.</summary>
public class RetentionSettings : IValidatableObject
{
	/// <summary>The shortest audit history that may be kept, other than forever.</summary>
	public const int MinAuditDays = 90;

	[Range(0, 3650)]
	[Display(Name = "Audit log (days)")]
	public int AuditDays { get; set; } = 730;

	[Range(0, 3650)]
	[Display(Name = "Sent and failed emails (days)")]
	public int EmailDays { get; set; } = 90;

	[Range(0, 3650)]
	[Display(Name = "Finished or abandoned upload sessions (days)")]
	public int UploadSessionDays { get; set; } = 30;

	public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
	{
		// 0 is allowed because it means keep forever. Values from 1 to 89 are rejected, for
		// example 30.
		if (AuditDays is > 0 and < MinAuditDays)
		{
			var localizer = validationContext.GetService(typeof(Microsoft.Extensions.Localization.IStringLocalizer<SharedResource>))
				as Microsoft.Extensions.Localization.IStringLocalizer;
			var message = localizer is null
				? $"Keep the audit log for at least {MinAuditDays} days (or 0 to keep it forever)."
				: localizer["Keep the audit log for at least {0} days (or 0 to keep it forever).", MinAuditDays].Value;
			yield return new ValidationResult(message, [nameof(AuditDays)]);
		}
	}
}

/// <summary>
/// The retention policy - one row per setting in the settings table, under a prefix of its own -
/// and the purge that enforces it. Rows missing or unreadable fall back to the default.
/// </summary>
public class Retention
{
	private const string Prefix = "Retention:";

	private readonly AppDbContext db;
	private readonly AuditLog audit;
	private readonly TimeProvider clock;

	public Retention(AppDbContext db, AuditLog audit, TimeProvider clock)
	{
		this.db = db;
		this.audit = audit;
		this.clock = clock;
	}

	public async Task<RetentionSettings> GetAsync(CancellationToken ct = default)
	{
		// The settings are read without tracking, so GetAsync returns a snapshot. In SaveAsync
		// this gives the before values for the audit entry, unaffected by the edits that follow.
		var rows = await db.Settings.AsNoTracking().Where(s => s.Key.StartsWith(Prefix)).ToDictionaryAsync(s => s.Key, s => s.Value, ct);
		return new RetentionSettings
		{
			AuditDays = Read(rows, nameof(RetentionSettings.AuditDays), new RetentionSettings().AuditDays),
			EmailDays = Read(rows, nameof(RetentionSettings.EmailDays), new RetentionSettings().EmailDays),
			UploadSessionDays = Read(rows, nameof(RetentionSettings.UploadSessionDays), new RetentionSettings().UploadSessionDays),
		};
	}

	/// <summary>Saves the whole policy and audits the change.</summary>
	public async Task SaveAsync(RetentionSettings settings, Guid userId, CancellationToken ct = default)
	{
		var before = await GetAsync(ct);
		foreach (var (name, value) in new[] { (nameof(RetentionSettings.AuditDays), settings.AuditDays),
			(nameof(RetentionSettings.EmailDays), settings.EmailDays), (nameof(RetentionSettings.UploadSessionDays), settings.UploadSessionDays) })
		{
			var key = Prefix + name;
			var row = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
			if (row is null)
			{
				row = new Setting { Key = key };
				db.Settings.Add(row);
			}
			// Values are written in the invariant culture, so Read can parse them back on a server
			// with any locale.
			row.Value = value.ToString(CultureInfo.InvariantCulture);
			row.UpdatedAt = clock.GetUtcNow();
			row.UpdatedByUserId = userId;
		}
		audit.Add("retention.changed", null, null, null, new { before, after = settings });
		await db.SaveChangesAsync(ct);
	}

	/// <summary>
	/// One pass: drops audit events, sent and failed emails and finished or abandoned upload sessions
	/// that are older than the policy, and upload notes no longer in use. A setting of 0 keeps that
	/// table for ever. At least <see cref="RetentionSettings.MinAuditDays"/> days of audit history are
	/// kept, so a smaller value is raised.
	/// </summary>
	public async Task<PurgeResult> PurgeAsync(bool manual = false, CancellationToken ct = default)
	{
		var settings = await GetAsync(ct);
		var now = clock.GetUtcNow();

		var auditEvents = 0;
		if (settings.AuditDays > 0)
		{
			// Rows that bypass validation still keep at least 90 days. For example, AuditDays = 30
			// gives a cutoff of now minus 90 days.
			var before = now.AddDays(-Math.Max(settings.AuditDays, RetentionSettings.MinAuditDays));
			// ExecuteDeleteAsync runs straight away, outside SaveChangesAsync. The deletes stay
			// done even if writing the audit entry below fails.
			auditEvents = await db.AuditEvents.Where(a => a.At < before).ExecuteDeleteAsync(ct);
		}

		var emails = 0;
		if (settings.EmailDays > 0)
		{
			var before = now.AddDays(-settings.EmailDays);
			// Pending emails are never purged, however old they are.
			emails = await db.EmailOutbox.Where(m => m.Status != EmailStatus.Pending && m.CreatedAt < before).ExecuteDeleteAsync(ct);
		}

		var sessions = 0;
		if (settings.UploadSessionDays > 0)
		{
			var before = now.AddDays(-settings.UploadSessionDays);
			sessions = await db.UploadSessions.Where(s => s.Status != UploadStatus.Uploading
				&& s.LastActivityAt < before).ExecuteDeleteAsync(ct);
		}

		// Notes get a fixed one-day grace period, whatever the policy says.
		var messages = await UploadNotes.PurgeUnusedAsync(db, now.AddDays(-1), ct);

		// A pass that deletes nothing writes no audit entry.
		if (auditEvents + emails + sessions + messages > 0)
		{
			// uploadMessages is left out of the details when it is zero.
			object details = messages <= 0
				? new { auditEvents, emails, uploadSessions = sessions }
				: new { auditEvents, emails, uploadSessions = sessions, uploadMessages = messages };
			audit.Add("retention.purged", null, null, null, details, actor: manual ? null : "system");
			await db.SaveChangesAsync(ct);
		}
		return new PurgeResult(auditEvents, emails, sessions, messages);
	}

	private static int Read(IReadOnlyDictionary<string, string> rows, string name, int fallback) =>
		int.TryParse(rows.GetValueOrDefault(Prefix + name), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : fallback;

	public record PurgeResult(int AuditEvents, int Emails, int UploadSessions, int UploadMessages = 0);
}
