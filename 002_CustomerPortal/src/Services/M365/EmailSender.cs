using System.Net.Http.Headers;
using System.Security.Cryptography;
using CustomerPortal.Data;
using CustomerPortal.Services.Backup;
using CustomerPortal.Services.Branding;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.DataProtection;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Drains the email outbox into Microsoft Graph. Messages can be sent from, or
/// answered by, the customer's advisor.
/// </summary>
public partial class EmailSender(AppDbContext db, GraphConnector connector,
    AdvisorMail advisorMail, AuditLog audit, BrandingCache branding,
    IDataProtectionProvider protection, IHttpClientFactory httpFactory,
    TimeProvider clock, ILogger<EmailSender> logger)
{
    private readonly IDataProtector _protector =
        protection.CreateProtector(ProtectionPurpose);

    /// <summary>
    /// Static so every scoped EmailSender instance shares the one gate; a per-instance semaphore
    /// would let two scopes drain the outbox at once.
    /// </summary>
    private static readonly SemaphoreSlim SendGate = new(1, 1);

    /// <param name="Blocked"><c>null</c> when nothing was blocked.</param>
    public record SendRun(int Sent, int Failed, string? Blocked);

    /// <summary>
    /// Drains <c>EmailSenderService</c>, manual triggers and the test send. One
    /// caller at a time, or two of them send the same message twice.
    /// </summary>
    public async Task<SendRun> SendDueAsync(int batchSize = 20, CancellationToken ct = default)
    {
        await SendGate.WaitAsync(ct);
        try { return await SendDueLockedAsync(batchSize, ct); }
        finally { SendGate.Release(); }
    }

    /// <summary>
    /// Sends the due messages, oldest due first: from the advisor's mailbox where the kind asks for
    /// it (the portal's when the advisor's is refused), else from the portal's. A failure waits
    /// <see cref="Backoff"/> before the next attempt and fails for good after
    /// <see cref="MaxAttempts"/>; without a connection every due message waits and the run says why.
    /// </summary>
    private async Task<SendRun> SendDueLockedAsync(int batchSize, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        var due = await db.EmailOutbox
            .Where(m => m.Status == EmailStatus.Pending && m.NextAttemptAt <= now)
            .OrderBy(m => m.NextAttemptAt).Take(batchSize).ToListAsync(ct);
        if (due.Count == 0) return new SendRun(0, 0, null);

        GraphConnection connection;
        try { connection = await connector.ConnectAsync(ct); }
        catch (GraphNotReadyException ex)
        {
            Postpone(due, Truncate(ex.Message), TimeSpan.FromMinutes(5));
            await db.SaveChangesAsync(ct);
            return new SendRun(0, 0, ex.Message);
        }

        var brand = await branding.GetAsync(ct);
        int sent = 0, failed = 0;
        foreach (var message in due)
        {
            try
            {
                var text = message.BodyProtected ? _protector.Unprotect(message.BodyText) : message.BodyText;
                var html = message.BodyHtml is null ? null
                    : message.BodyProtected ? _protector.Unprotect(message.BodyHtml) : message.BodyHtml;
                var files = await db.EmailOutboxAttachments.AsNoTracking()
                    .Where(a => a.MessageId == message.Id).ToListAsync(ct);

                Func<string, string?, Task> send;
                if (html is null)
                    send = (from, replyTo) =>
                    {
                        var graphMessage = BrandedEmail.Message(brand, message.To, message.Subject, text, replyTo);
                        if (files.Count > 0)
                            graphMessage["attachments"] = WithFiles(graphMessage.GetValueOrDefault("attachments"), files);
                        return PostAsync(connection, from, graphMessage, ct);
                    };
                else
                {
                    var all = (await MailingFilesAsync(message.MailingFileIds, ct))
                        .Concat(files.Select(f => new FormattedMail.File(f.Id, MailingFileKind.Attachment, f.FileName, f.ContentType, f.Content)))
                        .ToList();
                    var formatted = new FormattedMail(brand, message.To, message.Subject, html, text, all);
                    send = (from, replyTo) => formatted.SendAsync(connection.Graph, httpFactory, from, replyTo ?? "", ct);
                }

                var route = await AdvisorRouteAsync(message, connection.Settings.SenderMailbox, ct);
                if (route?.From is { } advisor)
                    await SendFromAdvisorAsync(connection, message, send, advisor);
                else
                {
                    await send(connection.Settings.SenderMailbox, route?.ReplyTo);
                    message.SentFrom = connection.Settings.SenderMailbox;
                }
                message.Attempts++;
                message.Status = EmailStatus.Sent;
                message.SentAt = clock.GetUtcNow();
                message.LastError = null;
                sent++;
            }
            catch (Exception ex) when (ex is GraphException or HttpRequestException or CryptographicException
                                           || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                message.Attempts++;
                message.LastError = Truncate(ex.Message);
                if (message.Attempts >= MaxAttempts)
                {
                    message.Status = EmailStatus.Failed;
                    failed++;
                    logger.LogWarning("Email {EmailId} failed for good after {Attempts} attempts.", message.Id, message.Attempts);
                }
                else
                    message.NextAttemptAt = clock.GetUtcNow().Add(Backoff(message.Attempts));
            }
            // Each message is saved on its own, so one that was sent is never sent again.
            await db.SaveChangesAsync(ct);
        }
        return new SendRun(sent, failed, null);
    }

    /// <summary>
    /// The advisor a message should come from and be answered by, or <c>null</c> for the
    /// portal mailbox.
    /// </summary>
    private sealed record AdvisorRoute(string? From, string? ReplyTo);

    private async Task<AdvisorRoute?> AdvisorRouteAsync(
        EmailOutboxMessage message, string? senderMailbox, CancellationToken ct)
    {
        var advisor = await advisorMail.AdvisorMailboxAsync(message.RelatedCustomerId, ct);
        if (advisor is null) return null;
        // The advisor becomes the sender only for kinds routed from the advisor mailbox and only
        // when it differs from the portal sender; sending "from" the portal's own address through
        // the advisor path would gain nothing.
        if (EmailRouting.From(message.Kind) == EmailFrom.AdvisorMailbox
            && !string.Equals(advisor, senderMailbox, StringComparison.OrdinalIgnoreCase))
            return new AdvisorRoute(advisor, null);
        // Otherwise the portal mailbox sends and the advisor is only the reply-to, or, for kinds
        // that answer to nobody, no route at all.
        return EmailRouting.RepliesToAdvisor(message.Kind) ? new AdvisorRoute(null, advisor) : null;
    }

    private async Task SendFromAdvisorAsync(GraphConnection connection, EmailOutboxMessage message,
        Func<string, string?, Task> send, string advisor)
    {
        try
        {
            await send(advisor, null);
            message.SentFrom = advisor;
            message.IntendedFrom = null;
            message.FallbackReason = null;
        }
        catch (GraphException ex) when (AdvisorMail.FallbackReason(ex) is { } reason)
        {
            logger.LogWarning("Sending email {EmailId} from an advisor mailbox was refused ({Status} {Code}); sending it from the portal mailbox.",
                message.Id, (int)ex.Status, ex.Code);
            // The retry goes out from the portal mailbox with the advisor as reply-to, so answers
            // still reach the advisor.
            await send(connection.Settings.SenderMailbox, advisor);
            message.SentFrom = connection.Settings.SenderMailbox;
            // IntendedFrom and FallbackReason record that the advisor route was refused; a
            // successful advisor send clears them so stale values from an earlier attempt do not
            // linger.
            message.IntendedFrom = advisor;
            message.FallbackReason = reason;
        }
    }

    private static Task PostAsync(GraphConnection connection,
        string mailbox, Dictionary<string, object?> graphMessage, CancellationToken ct) =>
        connection.Graph.PostAsync($"users/{Uri.EscapeDataString(mailbox)}/sendMail",
            new { message = graphMessage, saveToSentItems = true }, ct);

    /// <summary>Puts a failed message back untouched (fresh attempts, immediate retry).</summary>
    public async Task<bool> RetryAsync(Guid id, CancellationToken ct = default)
    {
        var message = await db.EmailOutbox.SingleOrDefaultAsync(
            m => m.Id == id && m.Status == EmailStatus.Failed, ct);
        if (message is null) return false;
        // A protected body emptied by Cancel cannot be sent again, so a message cancelled and
        // later found Failed is not requeued.
        if (message.BodyProtected && message.BodyText.Length == 0) return false; // body already discarded
        message.Status = EmailStatus.Pending;
        // Attempts restart at zero, so the message gets a full MaxAttempts again and its backoff
        // starts back at one minute.
        message.Attempts = 0;
        message.NextAttemptAt = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Abandons a queued or failed email without sending it.
    /// </summary>
    public async Task<bool> CancelAsync(Guid id, CancellationToken ct = default)
    {
        var message = await db.EmailOutbox.SingleOrDefaultAsync(m =>
            m.Id == id && (m.Status == EmailStatus.Pending || m.Status == EmailStatus.Failed), ct);
        if (message is null) return false;
        Cancel(message);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Cancels every failed email. A single mailbox outage can leave a large number of failures,
    /// and a delete button per row is an impractical response to that.
    /// </summary>
    public async Task<int> CancelFailedAsync(CancellationToken ct = default)
    {
        var failed = await db.EmailOutbox.Where(m => m.Status == EmailStatus.Failed).ToListAsync(ct);
        failed.ForEach(Cancel);
        await db.SaveChangesAsync(ct);
        return failed.Count;
    }

    private static void Cancel(EmailOutboxMessage message)
    {
        message.Status = EmailStatus.Cancelled;
        // Protected bodies are wiped on cancel so the stored content does not outlive the message;
        // BodyHtml stays null when it was null, keeping text-only messages text-only.
        if (message.BodyProtected)
        {
            message.BodyText = "";
            message.BodyHtml = message.BodyHtml is null ? null : "";
        }
    }

    /// <summary>
    /// Moves a pending email to the head of the queue so it goes out on the next
    /// drain instead of waiting out a failure backoff. It does not run one
    /// itself.
    /// </summary>
    public async Task<bool> SendSoonAsync(Guid id, CancellationToken ct = default)
    {
        var message = await db.EmailOutbox.SingleOrDefaultAsync(
            m => m.Id == id && m.Status == EmailStatus.Pending, ct);
        if (message is null) return false;
        message.NextAttemptAt = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Compose-mail attachments, read fresh at send time.</summary>
    private async Task<List<FormattedMail.File>> MailingFilesAsync(string? ids, CancellationToken ct)
    {
        // Malformed ids are dropped rather than failing the send; "a,,b" and unparsable entries
        // yield nothing.
        var wanted = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(i => Guid.TryParse(i, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty).ToList();
        if (wanted.Count == 0) return [];
        var files = await db.MailingFiles.AsNoTracking().Where(f => wanted.Contains(f.Id)).ToListAsync(ct);
        // A deleted library file is simply not attached.
        return wanted.Select(id => files.FirstOrDefault(f => f.Id == id)).OfType<MailingFile>()
            .Select(f => new FormattedMail.File(f.Id, f.Kind, f.FileName, f.ContentType, f.Content)).ToList();
    }

    private static List<object> WithFiles(object? existing, IEnumerable<EmailOutboxAttachment> files)
    {
        // Keeps any attachments already on the Graph message and appends the outbox files as
        // fileAttachment entries with base64 content.
        var all = existing is System.Collections.IEnumerable e ? e.Cast<object>().ToList() : [];
        foreach (var f in files) all.Add(new Dictionary<string, object?>
        {
            ["@odata.type"] = "#microsoft.graph.fileAttachment", ["name"] = f.FileName,
            ["contentType"] = f.ContentType, ["contentBytes"] = Convert.ToBase64String(f.Content)
        });
        return all;
    }

    /// <summary>
    /// Pushes the given messages back by <paramref name="delay"/> and records
    /// <paramref name="reason"/> as their last error.
    /// </summary>
    private void Postpone(IEnumerable<EmailOutboxMessage> messages, string reason, TimeSpan delay)
    {
        // All postponed messages share one due time, computed once, so they become due together.
        var next = clock.GetUtcNow().Add(delay);
        foreach (var m in messages)
        {
            m.NextAttemptAt = next;
            m.LastError = reason;
        }
    }

    /// <summary>
    /// Caps stored error text at 1000 characters.
    /// </summary>
    private static string Truncate(string s) => s.Length <= 1000 ? s : s[..1000];

    /// <summary>How long to wait after <paramref name="attempts"/> failures: 1, 2, 4, 8
    /// minutes and so on, doubling each time up to a cap of four hours.</summary>
    public static TimeSpan Backoff(int attempts) =>
        TimeSpan.FromMinutes(Math.Min(240, Math.Pow(2, Math.Max(0, attempts - 1))));
    /// <summary>Protection purpose; bump the version suffix to retire it.</summary>
    public const string ProtectionPurpose = "CustomerPortal.EmailBody.v1";

    /// <summary>Attempts before a message is marked Failed for good.</summary>
    public const int MaxAttempts = 8;
}

/// <summary>
/// Drains the outbox on a timer. Sending lives on <see cref="EmailSender"/>;
/// the only thing here is the cadence.
/// </summary>
public class EmailSenderService(MaintenanceState moving, IServiceScopeFactory scopes,
    ILogger<EmailSenderService> logger)
    : BackgroundService
{
    /// <summary>
    /// Closed while the portal is being moved, like any other activity against its
    /// storage.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        // A tick missed while a pass runs long is not queued up; PeriodicTimer coalesces it, so
        // passes never overlap from the timer alone.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // During maintenance the tick is skipped entirely, and sending resumes on the first
            // tick after it ends.
            if (moving.Active) continue;
            try
            {
                // A fresh scope per pass gives each drain its own DbContext, so tracked entities
                // do not accumulate across passes.
                await using var scope = scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<EmailSender>().SendDueAsync(ct: stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Sending queued emails failed.");
            }
        }
    }
}
