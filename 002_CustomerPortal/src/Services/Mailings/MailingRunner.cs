using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace CustomerPortal.Services.Mailings;

/// <summary>
/// Ties a mailing to the places that do the work. An occurrence snapshots its audience,
/// and its outbox rows are written in paced batches under one process-wide gate.
/// Newsletter unsubscribe tokens are hashed onto the recipient row, and the body that
/// carries them is stored protected. Previews write nothing.
/// </summary>
public class MailingRunner
{
	private AppDbContext db;
	private MailingAudience audience;
	private BirthdayMail birthday;
	private MailingValues values;
	private AuditLog audit;
	private BrandingCache branding;
	private IDataProtectionProvider protection;
	private IOptions<PortalOptions> options;
	private TimeProvider clock;
	private IStringLocalizer<SharedResource> L;
	private ILogger<MailingRunner> logger;
	private Licensing.RestrictedMode restricted;

	/// <summary>
	/// Relay guardrail independent of the rate knobs: everything accepted into the outbox
	/// in the last twenty-four hours counts, except cancelled mail.
	/// </summary>
	public const int DailyRecipientLimit = 10_000;
	public const string RefusedDailyLimit = "daily_limit";
	public const string RefusedRestricted = "restricted_mode";
	/// <summary>The refusal reason when the restriction came from the license check.</summary>
	public const string RefusedRestrictedLicenseCheck = "restricted_license_check";
	/// <summary>Two seconds between queued messages.</summary>
	public static readonly TimeSpan Spacing = TimeSpan.FromSeconds(2);
	private const int BatchSize = 200;
	public const int PreviewCheckLimit = 2000;

	/// <summary>Serialises starting and enqueuing occurrences within the process, so the
	/// pacing read in <see cref="NextSlotAsync"/> acts as a reservation.</summary>
	private static readonly SemaphoreSlim Gate = new(1, 1);

	public MailingRunner(AppDbContext db, MailingAudience audience, BirthdayMail birthday,
		MailingValues values, AuditLog audit,
		BrandingCache branding, IDataProtectionProvider protection, IOptions<PortalOptions> options,
		TimeProvider clock, IStringLocalizer<SharedResource> L, ILogger<MailingRunner> logger,
		Licensing.RestrictedMode restricted)
	{
		this.db = db;
		this.audience = audience;
		this.birthday = birthday;
		this.values = values;
		this.audit = audit;
		this.branding = branding;
		this.protection = protection;
		this.options = options;
		this.clock = clock;
		this.L = L;
		this.logger = logger;
		this.restricted = restricted;
	}

	/// <summary>
	/// The scheduler tick: finishes enqueuing runs that are still running, then starts every
	/// due occurrence (only the given mailing's, when one is given) and enqueues it.
	/// Serialised by one gate, because the pacing floor is shared by all occurrences.
	/// </summary>
	public async Task RunDueAsync(Guid? mailingId = null, CancellationToken ct = default)
	{
		await Gate.WaitAsync(ct);
		try
		{
			// Runs left Running by an earlier tick or process are finished first, so their
			// remaining recipients are not delayed behind new occurrences.
			var running = await (from r in db.MailingRuns.AsNoTracking()
								 where r.Status == MailingRunStatus.Running
								 select r.Id).ToListAsync(ct);
			foreach (var id in running)
				try
				{
					await QueueAsync(id, ct);
				}
				catch (Exception exception) when (exception is not OperationCanceledException)
				{
					logger.LogError(exception, "Resuming mailing run {RunId} failed.", id);
					db.ChangeTracker.Clear();
				}

			var now = clock.GetUtcNow();
			var due = from m in db.Mailings.AsNoTracking()
					  where m.Status == MailingStatus.Scheduled
						  && m.NextRunAt != null && m.NextRunAt <= now
						  && (mailingId == null || m.Id == mailingId)
					  orderby m.NextRunAt
					  select m.Id;
			// One occurrence that fails — a constraint collision, a render error — must not
			// strand the ones queued behind it under the same gate.
			foreach (var id in await due.ToListAsync(ct))
				try
				{
					var started = await StartAsync(id, ct);
					if (started != null)
						await QueueAsync(started.Value, ct);
				}
				catch (Exception exception) when (exception is not OperationCanceledException)
				{
					logger.LogError(exception, "Running mailing {MailingId} failed.", id);
					// Drop whatever the failed occurrence left tracked.
					db.ChangeTracker.Clear();
				}
		}
		finally
		{
			Gate.Release();
		}
	}

	/// <summary>Spacing starts past what is already queued (no burst onto quiet relays);
	/// the caller holds the gate, so this read is the reservation.</summary>
	private async Task<DateTimeOffset> NextSlotAsync(DateTimeOffset now, CancellationToken ct)
	{
		// The join to MailingRecipients limits the floor to mailing messages. Pending test copies
		// and other outbox rows do not delay a run.
		var last = await (from r in db.MailingRecipients
						  join m in db.EmailOutbox on r.OutboxMessageId equals (Guid?)m.Id
						  where m.Status == EmailStatus.Pending
						  orderby m.NextAttemptAt descending
						  select (DateTimeOffset?)m.NextAttemptAt).FirstOrDefaultAsync(ct);
		// Only a pending slot at or after now pushes the floor. A stale or past slot restarts
		// pacing at now. Example: the last pending row sits at 10:00:04 and now is 10:00:01, so
		// the next message goes at 10:00:06.
		return last is { } slot && slot >= now ? slot.Add(Spacing) : now;
	}

	static void Advance(Mailing mailing, DateTimeOffset now, bool refused)
	{
		// Once and Yearly mailings finish after one occurrence whatever happens. Only a refusal
		// marks them Failed. Recurring mailings take the next slot from the schedule and finish
		// when none is left.
		if (mailing.Repeat is MailingRepeat.Once or MailingRepeat.Yearly)
		{
			mailing.NextRunAt = null;
			mailing.Status = refused ? MailingStatus.Failed : MailingStatus.Finished;
			return;
		}
		mailing.NextRunAt = MailingSchedule.NextAfter(mailing, now, MailingSchedule.Zone);
		if (mailing.NextRunAt == null)
			mailing.Status = MailingStatus.Finished;
	}

	/// <summary>How many messages of the last twenty-four hours count against the quota —
	/// everything but cancelled ones.</summary>
	public async Task<int> SentLast24HoursAsync(CancellationToken ct = default)
	{
		var since = clock.GetUtcNow().AddDays(-1);
		return await db.EmailOutbox
			.CountAsync(m => m.CreatedAt > since && m.Status != EmailStatus.Cancelled, ct);
	}

	/// <summary>
	/// Writes the outbox rows for a run in batches. Spacing starts past what is already
	/// queued. The caller holds the gate; the floor is re-read on every batch.
	/// </summary>
	internal async Task QueueAsync(Guid runId, CancellationToken ct = default)
	{
		// Each run starts from an empty tracker, so entities from an earlier run or a failed start
		// are not saved with this one.
		db.ChangeTracker.Clear();
		var run = await db.MailingRuns.Include(r => r.Mailing).SingleAsync(r => r.Id == runId, ct);
		// A run that was refused or already finished is left as it is. This makes calling again
		// for the same id harmless.
		if (run.Status != MailingRunStatus.Running)
			return;
		var mailing = run.Mailing;
		var variants = await db.MailingVariants.AsNoTracking().Where(v => v.MailingId == mailing.Id).ToListAsync(ct);
		var today = DateOnly.FromDateTime(MailingSchedule.ToLocal(clock.GetUtcNow(), MailingSchedule.Zone));
		var brand = await branding.GetAsync(ct);
		var baseUrl = BaseUrl(mailing);
		// The purpose string ties protected bodies to whatever unprotects them. Changing it would
		// make stored bodies unreadable.
		var protector = protection.CreateProtector("CustomerPortal.EmailBody.v1");
		// The same attachments for every recipient, read once; the images differ per
		// message and are taken from the rendered body.
		var attachments = await AttachmentIdsAsync(mailing.Id, ct);
		var queued = 0;
		var skipped = 0;
		while (true)
		{
			// Only rows that are neither queued nor skipped are selected. Marking each row before
			// saving is what ends the loop, and a recipient that is neither queued nor skipped
			// would be fetched forever.
			var batch = await (from r in db.MailingRecipients
							   where r.RunId == runId && r.OutboxMessageId == null
								  && !r.Skipped
							   orderby r.Email
							   select r).Take(BatchSize).ToListAsync(ct);
			if (batch.Count == 0)
				break;
			// One instant for pacing and for every row's CreatedAt in this batch.
			var now = clock.GetUtcNow();
			var slot = await NextSlotAsync(now, ct);
			// One query for the batch instead of one per recipient.
			var optedOut = new HashSet<string>();
			if (mailing.Kind == MailingKind.Newsletter)
			{
				var addresses = batch.Select(r => r.Email).ToList();
				optedOut = (await (from o in db.MailingOptOuts.AsNoTracking()
								   where addresses.Contains(o.Email)
								   select o.Email).ToListAsync(ct)).ToHashSet(StringComparer.Ordinal);
			}
			foreach (var recipient in batch)
			{
				// The stored variant key is tried first, then "general". A variant whose texts
				// have since been emptied falls through to the general text.
				var text = variants.FirstOrDefault(v => v.Key == (recipient.VariantKey ?? "general") && MailingTexts.HasAnyText(v))
					?? MailingTexts.For(variants, "general");
				var optedOutEligible = optedOut.Contains(recipient.Email);
				if (optedOutEligible || text == null)
				{
					// Counts as attempted: a fast caller must not loop on the same rows.
					recipient.Skipped = true;
					skipped++;
					continue;
				}
				string? token = null;
				if (mailing.Kind == MailingKind.Newsletter)
				{
					// Only the hash is stored on the recipient. The plain token exists only inside
					// the rendered link, which is why that body is protected.
					token = InvitationService.NewToken();
					recipient.UnsubscribeTokenHash = InvitationService.HashToken(token);
				}
				var email = Compose(text, brand, recipient.Language,
					MailingValueSnapshot.Values(recipient.CompanyName, recipient.ContactName,
						recipient.AccountManagerName, baseUrl + "/", MailingValueSnapshot.Parse(recipient.ValuesJson), today),
					recipient.Email, token == null ? null : baseUrl + "/Unsubscribe/" + token, BirthdayMail.IsBirthday(mailing));
				var message = new EmailOutboxMessage
				{
					Id = Guid.NewGuid(),
					// Birthday greetings and mail sent from the account manager get their own kind.
					Kind = BirthdayMail.IsBirthday(mailing) ? EmailKind.BirthdayMail
						: mailing.SendFromAdvisor ? EmailKind.MailingFromAdvisor
						: EmailKind.Mailing,
					To = recipient.Email,
					Subject = email.Subject,
					// The unsubscribe URL carries the opt-out credential, so a body that holds one is stored protected.
					BodyText = token != null ? protector.Protect(email.Body) : email.Body,
					BodyHtml = email.Html == null ? null
						: token == null ? MailingHtml.ForEmail(email.Html)
						: protector.Protect(MailingHtml.ForEmail(email.Html)),
					MailingFileIds = FileIds(email, attachments),
					BodyProtected = token != null,
					Language = email.Language,
					RelatedCustomerId = recipient.CustomerId,
					Status = EmailStatus.Pending,
					CreatedAt = now,
					NextAttemptAt = slot,
				};
				// One shared instant is not one slot: each message gets its own attempt time.
				slot = slot.Add(Spacing);
				db.EmailOutbox.Add(message);
				recipient.OutboxMessageId = message.Id;
				recipient.QueuedAt = now;
				queued++;
			}
			// Persist each batch as it is prepared: against a big audience a single save at
			// the end would build one enormous transaction.
			await db.SaveChangesAsync(ct);
		}
		// The run is marked finished only after the loop has drained every row. A crash mid-way
		// leaves it Running, and the next tick resumes it through RunDueAsync.
		run.Status = MailingRunStatus.Finished;
		run.FinishedAt = clock.GetUtcNow();
		audit.Add("mailing.run_finished", TargetKind: "Mailing", TargetId: mailing.Id.ToString(),
			Payload: new { mailing.Name, RunId = run.Id, Queued = queued, Skipped = skipped });
		await db.SaveChangesAsync(ct);
	}

	/// <summary>Starts the mailing's due occurrence: refuses it when restricted or over the
	/// daily limit, otherwise snapshots its audience. The snapshot is taken here and never
	/// re-read.</summary>
	internal async Task<Guid?> StartAsync(Guid mailingId, CancellationToken ct = default)
	{
		db.ChangeTracker.Clear();
		var mailing = await db.Mailings.SingleOrDefaultAsync(
			m => m.Id == mailingId && m.Status == MailingStatus.Scheduled && m.NextRunAt != null, ct);
		if (mailing == null)
			return null;
		var scheduledAt = mailing.NextRunAt!.Value;
		var now = clock.GetUtcNow();
		// A run already exists for this exact occurrence, so only the schedule moves on. Saving it
		// keeps the same NextRunAt from being picked up again on every tick.
		var exists = await db.MailingRuns.AnyAsync(r => r.MailingId == mailing.Id && r.ScheduledAt == scheduledAt, ct);
		if (exists)
		{
			Advance(mailing, now, refused: false);
			await db.SaveChangesAsync(ct);
			return null;
		}
		var restriction = await restricted.GetAsync(ct);
		if (restriction is { IsRestricted: true })
		{
			var reason = restriction.Cause == Licensing.RestrictionCause.LicenseCheck ? RefusedRestrictedLicenseCheck : RefusedRestricted;
			db.MailingRuns.Add(new MailingRun
			{
				Id = Guid.NewGuid(),
				MailingId = mailing.Id,
				ScheduledAt = scheduledAt,
				StartedAt = now,
				FinishedAt = now,
				Status = MailingRunStatus.Refused,
				RefusedReason = reason,
			});
			audit.Add("mailing.run_refused", null, "Mailing", mailing.Id.ToString(),
				new { mailing.Name, Reason = reason, OccurrenceAt = scheduledAt }, null, "system");
			Advance(mailing, now, refused: true);
			await db.SaveChangesAsync(ct);
			return null;
		}
		var variants = await db.MailingVariants.AsNoTracking().Where(v => v.MailingId == mailing.Id).ToListAsync(ct);
		var birthdayOccurrence = BirthdayMail.IsBirthday(mailing);
		var found = birthdayOccurrence
			? await birthday.FindAsync(DateOnly.FromDateTime(MailingSchedule.ToLocal(scheduledAt, MailingSchedule.Zone)), ct)
			: await audience.FindAsync(mailing, ct);
		var plan = Plan(found, variants);
		var snapshot = plan.Audience;
		// Only birthday occurrences skip an empty audience. An ordinary mailing with no recipients
		// still records a run, and that run finishes at once with zero queued.
		if (birthdayOccurrence && snapshot.Recipients.Count == 0)
		{
			// Nobody's birthday falls on this day: nothing to run.
			Advance(mailing, now, refused: false);
			await db.SaveChangesAsync(ct);
			return null;
		}
		var run = new MailingRun
		{
			Id = Guid.NewGuid(),
			MailingId = mailing.Id,
			ScheduledAt = scheduledAt,
			StartedAt = now,
			Status = MailingRunStatus.Running,
			RecipientCount = snapshot.Recipients.Count,
			UnsubscribedCount = snapshot.Unsubscribed,
		};
		// The run is added before the quota check so that a refused run is also recorded. Its
		// status is changed in place below.
		db.MailingRuns.Add(run);
		var sent24 = await SentLast24HoursAsync(ct);
		// The cap counts the whole snapshot against the last twenty-four hours. A run that would
		// cross it is refused outright rather than partly sent. Example: 9,800 already counted
		// plus 300 recipients makes 10,100, which is over 10,000, so the run is refused.
		if (sent24 + snapshot.Recipients.Count > DailyRecipientLimit)
		{
			run.Status = MailingRunStatus.Refused;
			run.FinishedAt = now;
			run.RefusedReason = RefusedDailyLimit;
			run.SentLast24Hours = sent24;
			audit.Add("mailing.run_refused", TargetKind: "Mailing", TargetId: mailing.Id.ToString(),
				Payload: new { mailing.Name, run.Id, snapshot.Recipients.Count, Have = sent24, Limit = DailyRecipientLimit });
		}
		else
		{
			// Values are captured once for the whole snapshot. A recipient without an entry gets
			// null ValuesJson and is still mailed.
			var snapshotted = await values.ForAsync(snapshot.Recipients, ct);
			foreach (var person in snapshot.Recipients)
			{
				db.MailingRecipients.Add(new MailingRecipient
				{
					Id = Guid.NewGuid(),
					RunId = run.Id,
					Email = person.Email,
					CustomerId = person.CustomerId,
					UserId = person.UserId,
					CompanyName = Cut(person.CompanyName, 200),
					ContactName = Cut(person.ContactName, 200),
					AccountManagerName = Cut(person.AccountManagerName, 200),
					Language = person.Language,
					// Captured with the snapshot: the text library must not move under a run.
					VariantKey = plan.Variant[person.Email].Key,
					// A snapshot over the cap is left off rather than cut; the recipient is still reached.
					ValuesJson = snapshotted.TryGetValue(person.Email, out var captured) ? CutJson(captured) : null,
				});
				// Only birthday recipients tied to a person get a sent marker. The year is the
				// local year of the occurrence, not of now.
				if (birthdayOccurrence && person.PersonId != null)
					db.BirthdayMailsSent.Add(new BirthdayMailSent
					{
						Id = Guid.NewGuid(),
						PersonId = (Guid)person.PersonId,
						RunId = run.Id,
						SentAt = now,
						Year = MailingSchedule.ToLocal(scheduledAt, MailingSchedule.Zone).Year,
					});
			}
			// Counts per variant key and per reason a person was not reached.
			audit.Add("mailing.run_started", TargetKind: "Mailing", TargetId: mailing.Id.ToString(),
				Payload: new
				{
					mailing.Name, run.Id, OccurrenceAt = scheduledAt,
					snapshot.Recipients.Count, snapshot.Unsubscribed,
					ByVariant = snapshot.Recipients
						.GroupBy(r => plan.Variant[r.Email].Key)
						.ToDictionary(g => g.Key, g => g.Count()),
					Missed = snapshot.Missed.GroupBy(u => u.Reason)
						.ToDictionary(g => g.Key, g => g.Count()),
				});
		}
		// A run refused for the daily cap still advances the schedule. The occurrence is not
		// retried, and a Once or Yearly mailing ends as Failed.
		Advance(mailing, now, sent24 + snapshot.Recipients.Count > DailyRecipientLimit);
		try
		{
			await db.SaveChangesAsync(ct);
		}
		catch (DbUpdateException)
		{
			// The unique (MailingId, ScheduledAt) index is the cross-process backstop: when
			// another caller wrote the same occurrence first, this one backs off.
			db.ChangeTracker.Clear();
			// The row is re-read after clearing the tracker, so the check sees the database and
			// not the failed insert. Any other update error is rethrown.
			if (await db.MailingRuns.AnyAsync(r => r.MailingId == mailing.Id && r.ScheduledAt == scheduledAt, ct))
				return null;
			throw;
		}
		// A refused run is saved but returns null, so the caller does not enqueue it.
		return run.Status == MailingRunStatus.Running ? run.Id : null;
	}

	string BaseUrl(Mailing mailing)
	{
		var configured = options.Value.PublicBaseUrl;
		return (string.IsNullOrWhiteSpace(configured) ? mailing.BaseUrl ?? "" : configured).TrimEnd('/');
	}

	/// <summary>The serialised snapshot, or nothing when it outgrows the column.</summary>
	static string? CutJson(MailingValueSnapshot snapshot)
	{
		var text = snapshot.ToJson();
		// The threshold is 4000 characters. Anything longer drops the whole snapshot rather than
		// storing truncated JSON.
		if (text.Length <= 4000)
			return text;
		return null;
	}

	/// <summary>The same ids for every recipient of a run or a preview — read once, since
	/// the snapshot never changes under one.</summary>
	public async Task<IReadOnlyList<Guid>> AttachmentIdsAsync(Guid mailingId, CancellationToken ct = default)
		=> mailingId == Guid.Empty ? new List<Guid>() : await (from f in db.MailingFiles.AsNoTracking()
					where f.MailingId == mailingId && f.Kind == MailingFileKind.Attachment && !f.Removed
					orderby f.CreatedAt select f.Id).ToListAsync(ct);

	/// <summary>The ids one rendered email carries: its images, then the shared attachments,
	/// never twice.</summary>
	static string? FileIds(ComposedEmail email, IReadOnlyList<Guid> attachments)
	{
		// Image ids come first, then attachments. Distinct keeps the first occurrence, so that
		// order is preserved. An empty list is stored as null, not as an empty string.
		var ids = (email.Html == null ? new HashSet<Guid>() : MailingHtml.ImageIds(email.Html))
			.Concat(attachments).Distinct().ToList();
		return ids.Count == 0 ? null : string.Join(",", ids.Select(i => i.ToString("D")));
	}

	/// <summary>
	/// The audience one occurrence will use, with each recipient's text settled; a recipient
	/// no text applies to is moved to the unreached list.
	/// </summary>
	public static RunPlan Plan(MailingAudienceResult found, IReadOnlyList<MailingVariant> variants)
	{
		var variant = new Dictionary<string, MailingVariant>(StringComparer.Ordinal);
		var recipients = new List<MailingAddressee>();
		var missed = found.Missed.ToList();
		foreach (var recipient in found.Recipients)
		{
			// A recipient whose kind has no text is moved to Missed with the reason "no_text". It
			// gets no variant entry, so plan.Variant lookups are safe for every remaining
			// recipient.
			var chosen = MailingTexts.For(variants, recipient.Kind);
			if (chosen is not null)
			{
				variant[recipient.Email] = chosen;
				recipients.Add(recipient);
				continue;
			}
			// Nothing in the library applies: reported as not reached.
			missed.Add(new MailingUnreached(recipient.CustomerId, recipient.CompanyName,
				recipient.Kind, "no_text", recipient.Email));
		}
		return new RunPlan(new MailingAudienceResult(recipients, found.Unsubscribed, missed), variant);
	}

	public record ComposedEmail(string Subject, string Body, string? Language,
		IReadOnlySet<MailingTemplates.Field>? Missing = null, string? Html = null);

	/// <summary>
	/// One occurrence's audience with each recipient's own text attached — everything
	/// downstream that asks which text a recipient would get (the draft page, the send
	/// report) asks here instead.
	/// </summary>
	public sealed record RunPlan(
		MailingAudienceResult Audience,
		IReadOnlyDictionary<string, MailingVariant> Variant);

	/// <summary>The rendering of a draft for one recipient, plus the values missing across
	/// the checked audience — what the page shows before anything is done.</summary>
	public sealed record PreviewResult(RunPlan Plan, MailingAddressee? Recipient, MailingVariant? Text,
		ComposedEmail? Email, IReadOnlyList<MissingValue> Missing);

	/// <summary>A recipient value the texts ask for: its placeholder, how many checked
	/// recipients lack it, and an example rendering.</summary>
	public sealed record MissingValue(MailingTemplates.Field Field, string Placeholder, int Count, string Example);

	/// <summary>Renders one text in the recipient's language, falling back to the other
	/// language when it has none. With an unsubscribe link the mail gets a footer that
	/// offers it.</summary>
	public ComposedEmail Compose(MailingVariant text, Branding.Brand brand, string? language,
		MailingTemplates.Values values, string to, string? unsubscribeLink, bool birthday = false)
	{
		var requested = Languages.Normalize(language) ?? "nl";
		// The fallback is the other of the two languages. If neither has text, the rendering uses
		// whichever was picked, possibly empty.
		var code = MailingTexts.HasText(text, requested) ? requested : requested == "nl" ? "en" : "nl";
		var (subject, body) = code == "en" ? (text.SubjectEn, text.BodyEn) : (text.SubjectNl, text.BodyNl);
		// The footer strings below are localised in the chosen language, not the request culture.
		using var _ = CultureScope.Use(code);
		var missing = new HashSet<MailingTemplates.Field>();
		var company = brand.Settings.CompanyName ?? brand.Settings.PortalName;
		var line = unsubscribeLink == null ? null
			: birthday ? L["You receive this birthday email from {0} at {1}. Rather not? Unsubscribe here, no sign-in needed:", company, to].Value
			: L["You receive this newsletter from {0} at {1}. No longer interested? Unsubscribe here, no sign-in needed:", company, to].Value;
		// Line breaks become spaces and the subject is capped at 300 characters.
		var plainSubject = Cut(
			MailingTemplates.Render(MailingTemplates.Clean(subject).ReplaceLineEndings(" "), values, code, missing), 300);
		if (text.IsHtml)
		{
			// The body is sanitised both before and after rendering, because substituted values
			// could bring markup back in.
			var html = MailingHtml.Sanitize(MailingTemplates.Render(
				MailingHtml.Sanitize(body), values, code, missing, true));
			var plain = MailingHtml.ToText(html);
			if (line != null)
			{
				// The footer line is encoded as text in the HTML body.
				var link = System.Net.WebUtility.HtmlEncode(unsubscribeLink);
				html += "<p style=\"margin-top:24px;font-size:12px;color:#6c757d\">--<br>" + System.Net.WebUtility.HtmlEncode(line) +
					$"<br><a href=\"{link}\">{link}</a></p>";
				plain += "\n\n--\n" + line + "\n" + unsubscribeLink;
			}
			return new ComposedEmail(plainSubject, plain, code, missing, html);
		}
		var plainBody = MailingTemplates.Render(MailingTemplates.Clean(body), values, code, missing);
		if (line != null)
			plainBody += "\n\n--\n" + line + "\n" + unsubscribeLink;
		return new ComposedEmail(plainSubject, plainBody, code, missing);
	}

	/// <summary>Renders the current draft with the chosen (or first) recipient's own values —
	/// nothing is written and no outbox row appears. Up to the check limit of recipients are
	/// checked for missing values.</summary>
	public async Task<PreviewResult> PreviewAsync(Mailing mailing, IReadOnlyList<MailingVariant> variants,
		MailingAudienceResult found, string? email, string fallbackName, string baseUrl,
		CancellationToken ct = default)
	{
		var plan = Plan(found, variants);
		var brand = await branding.GetAsync(ct);
		var today = DateOnly.FromDateTime(MailingSchedule.ToLocal(clock.GetUtcNow(), MailingSchedule.Zone));
		var link = baseUrl.TrimEnd('/') + "/";
		var recipients = plan.Audience.Recipients;
		// An unknown or null address falls back to the first recipient. With no audience at all,
		// example values are used.
		var recipient = recipients.FirstOrDefault(r => r.Email == MailingAudience.Normalize(email))
			?? recipients.FirstOrDefault();
		var checkedOnes = recipients.Take(PreviewCheckLimit).ToList();
		// The previewed recipient joins the check even past the limit.
		if (recipient != null && !checkedOnes.Contains(recipient))
			checkedOnes.Add(recipient);
		var snapshots = await values.ForAsync(checkedOnes, ct);
		// Per field: how many checked recipients lack it, an example rendering and its placeholder.
		var unknown = new Dictionary<MailingTemplates.Field, (int Count, string Example, string Placeholder)>();
		// Each recipient through the language it would be mailed in.
		foreach (var addressee in checkedOnes)
		{
			var text = plan.Variant[addressee.Email];
			// Without text in the recipient's own language, the check uses the first language the
			// text has. This differs from Compose, which always picks the other language.
			var code = MailingTexts.HasText(text, Languages.Normalize(addressee.Language) ?? "nl")
				? Languages.Normalize(addressee.Language) ?? "nl"
				: MailingTexts.LanguagesOf(text).FirstOrDefault() ?? "nl";
			var (s, b) = code == "en" ? (text.SubjectEn, text.BodyEn) : (text.SubjectNl, text.BodyNl);
			var fields = MailingValueSnapshot.Values(addressee.CompanyName, addressee.ContactName,
				addressee.AccountManagerName, link, snapshots.GetValueOrDefault(addressee.Email), today);
			var used = MailingTemplates.Used(s + "\n" + b);
			foreach (var field in used)
			{
				// Each field is rendered alone. A non-empty set means this recipient lacks that
				// value, and the example is kept from the first recipient found lacking it.
				var rendered = new HashSet<MailingTemplates.Field>();
				var what = MailingTemplates.Offered.FirstOrDefault(p => p.Field == field);
				// Named in the recipient's language.
				var given = what is null ? MailingTemplates.InLanguage(field.ToString(), code) ?? field.ToString()
					: MailingTemplates.Spelling(what, code);
				var placed = MailingTemplates.Render(given, fields, code, rendered);
				if (rendered.Count > 0)
					unknown[field] = unknown.TryGetValue(field, out var so)
						? (so.Count + 1, so.Example, so.Placeholder) : (1, placed, given);
			}
		}
		ComposedEmail? composed = null;
		MailingVariant? shown;
		if (recipient != null)
		{
			shown = plan.Variant[recipient.Email];
			var values = MailingValueSnapshot.Values(recipient.CompanyName, recipient.ContactName,
				recipient.AccountManagerName, link, snapshots.GetValueOrDefault(recipient.Email), today);
			composed = Compose(shown, brand, recipient.Language, values, recipient.Email,
				mailing.Kind == MailingKind.Newsletter
					? baseUrl.TrimEnd('/') + "/Unsubscribe/test" : null, BirthdayMail.IsBirthday(mailing));
		}
		else
		{
			// Without an audience the preview falls back to example values.
			shown = MailingTexts.For(variants, "general") ?? variants.FirstOrDefault(MailingTexts.HasAnyText);
			var first = fallbackName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
			var values = new MailingTemplates.Values(L["Example Ltd"], fallbackName, fallbackName, link)
			{
				Today = today, FirstName = first,
				FullName = string.IsNullOrWhiteSpace(fallbackName) ? null : fallbackName,
				OfficeName = string.IsNullOrWhiteSpace(brand.Settings.CompanyName)
					? brand.Settings.PortalName : brand.Settings.CompanyName,
				OfficePhone = string.IsNullOrWhiteSpace(brand.Settings.Phone) ? null : brand.Settings.Phone,
			};
			if (shown != null)
				composed = Compose(shown, brand, null, values, L["the recipient's address"],
					mailing.Kind == MailingKind.Newsletter ? baseUrl.TrimEnd('/') + "/Unsubscribe/test" : null,
					BirthdayMail.IsBirthday(mailing));
		}
		var missing = unknown.OrderBy(m => m.Key)
			.Select(m => new MissingValue(m.Key, m.Value.Placeholder, m.Value.Count, m.Value.Example)).ToList();
		return new PreviewResult(plan, recipient, shown, composed, missing);
	}

	/// <summary>Queues one test copy to the current user per language the text covers,
	/// rendered with the chosen (or first) recipient's values. Returns how many copies
	/// were queued.</summary>
	public async Task<int> SendTestAsync(Mailing mailing, IReadOnlyList<MailingVariant> variants, AppUser me,
		string? baseUrl, string? recipientEmail = null, CancellationToken ct = default,
		IReadOnlyList<Guid>? attachmentIds = null, MailingAudienceResult? found = null)
	{
		// Without an address on the current user, nothing is queued and 0 is returned.
		if (string.IsNullOrEmpty(me.Email))
			return 0;
		var brand = await branding.GetAsync(ct);
		var plan = Plan(found ?? await audience.FindAsync(mailing, ct), variants);
		var attachments = attachmentIds ?? await AttachmentIdsAsync(mailing.Id, ct);
		var recipients = plan.Audience.Recipients;
		var recipient = recipients.FirstOrDefault(r => r.Email == MailingAudience.Normalize(recipientEmail))
			?? recipients.FirstOrDefault();
		// A chosen recipient decides not only custom values but the text it would be mailed.
		var text = recipient != null ? plan.Variant[recipient.Email]
			: MailingTexts.For(variants, "general") ?? variants.FirstOrDefault(MailingTexts.HasAnyText);
		if (text == null)
			return 0;
		// The chosen recipient's own snapshot, so its custom values reach the test;
		// otherwise an example value.
		var snapshot = recipient == null ? null
			: (await values.ForAsync([recipient], ct)).GetValueOrDefault(recipient.Email);
		var today = DateOnly.FromDateTime(MailingSchedule.ToLocal(clock.GetUtcNow(), MailingSchedule.Zone));
		var now = clock.GetUtcNow();
		// One test copy per covered language. The return value is the number of languages, which
		// is 0 when the text has none.
		var languages = MailingTexts.LanguagesOf(text);
		foreach (var code in languages)
		{
			string company;
			// Only the example company name needs the language scope. Compose sets its own scope
			// for the rest.
			using (CultureScope.Use(code))
				company = recipient?.CompanyName ?? L["Example Ltd"];
			var values = MailingValueSnapshot.Values(company, recipient?.ContactName ?? me.DisplayName,
				recipient?.AccountManagerName ?? me.DisplayName,
				baseUrl.TrimEnd('/') + "/", snapshot, today);
			var email = Compose(text, brand, code, values, me.Email,
				mailing.Kind == MailingKind.Newsletter
					? baseUrl.TrimEnd('/') + "/Unsubscribe/test" : null, BirthdayMail.IsBirthday(mailing));
			db.EmailOutbox.Add(new EmailOutboxMessage
			{
				Id = Guid.NewGuid(),
				Kind = EmailKind.MailingTest,
				To = me.Email!,
				Subject = Cut("[Test] " + email.Subject, 300),
				BodyText = email.Body,
				BodyHtml = email.Html == null ? null : MailingHtml.ForEmail(email.Html),
				MailingFileIds = FileIds(email, attachments),
				Language = email.Language,
				Status = EmailStatus.Pending,
				CreatedAt = now,
				NextAttemptAt = now,
			});
		}
		audit.Add("mailing.test_sent", TargetKind: "Mailing",
			TargetId: mailing.Id == Guid.Empty ? null : mailing.Id.ToString(),
			Payload: new { mailing.Name, To = me.Email, Languages = languages, text.Key, RecipientEmail = recipient?.Email });
		await db.SaveChangesAsync(ct);
		return languages.Count;
	}

	static string Cut(string value, int length)
		=> value.Length <= length ? value : value[..length];
}
