using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services;

/// <summary>
/// Permanently removes a customer with everything the portal holds for it.
///
/// What goes: the invitations, and the queued e-mails for the customer with their attachments; the intakes with their items, persons, changes and
/// quarantine folders; the recognitions and the doubt marks raised against them; the uploads, notes, policies, document requests and schedules; the
/// certificate holdings and relations; the accounts that belong to this customer alone, with every membership of the customer.
/// A member who also belongs to another customer keeps the account, which moves to the oldest of those memberships. A SUBSIDIARY is kept; it only
/// loses its bond to the deleted parent. The files in SharePoint stay where they are.
/// </summary>
public class CustomerRemoval
{
    private readonly AppDbContext _db;
    private readonly UserManager<AppUser> _users;
    private readonly AuditLog _audit;
    private readonly Notifier _notifier;
    private readonly IStringLocalizer<SharedResource> _L;
    private readonly BulkIntakeStorage _intakeStorage;
    private readonly ILogger<CustomerRemoval> _logger;

    public CustomerRemoval(
        AppDbContext db,
        UserManager<AppUser> users,
        AuditLog audit,
        Notifier notifier,
        IStringLocalizer<SharedResource> L,
        BulkIntakeStorage intakeStorage,
        ILogger<CustomerRemoval> logger)
    {
        _db = db;
        _users = users;
        _audit = audit;
        _notifier = notifier;
        _L = L;
        _intakeStorage = intakeStorage;
        _logger = logger;
    }

    public async Task<RemovedCustomer?> DeleteAsync(Guid customerId, CancellationToken ct = default)
    {
        var customer = await _db.Customers.Include(c => c.Users).SingleOrDefaultAsync(c => c.Id == customerId, ct);
        // An unknown id returns null before anything is read or changed.
        if (customer == null)
            return null;

        var members = await _db.CustomerMemberships.Where(m => m.CustomerId == customerId).Select(m => m.UserId).ToListAsync(ct);

        // Members who also belong to another customer keep their account; it moves to their oldest other membership.
        var affected = await _db.CustomerMemberships
            .Where(m => members.Contains(m.UserId) && m.CustomerId != customerId)
            .OrderBy(m => m.CreatedAt)
            .Select(m => new { m.UserId, m.CustomerId })
            .ToListAsync(ct);
        // Any membership in another customer is enough to keep the account. Because affected is
        // sorted by CreatedAt, the first entry per user is that user's oldest other membership.
        var keep = affected.Select(m => m.UserId).ToHashSet();

        // These accounts are the ones tied to this customer only, either through CustomerId or
        // through a membership. They are deleted further down, and their count goes into the audit
        // and the e-mail.
        var accounts = await _db.Users
            .Where(u => (u.CustomerId == customerId || members.Contains(u.Id)) && !keep.Contains(u.Id))
            .ToListAsync(ct);

        // The names, before the work begins, for the audit and the e-mail.
        var removed = new RemovedCustomer(customer.DisplayName, customer.CustomerKey, accounts.Count, await _db.Uploads.CountAsync(u => u.CustomerId == customerId, ct), customer.SharePointFolderUrl);

        // A TRANSACTION, so the company disappears in full or not at all.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // Queued invitation mails are cancelled here, before their invitations are deleted below.
        foreach (var message in await _db.EmailOutbox.Where(m => m.RelatedCustomerId == customerId && m.Status == EmailStatus.Pending && m.RelatedInvitationId != null).ToListAsync(ct))
        {
            message.Status = EmailStatus.Cancelled;
            message.BodyText = "";
            message.LastError = _L["Customer deleted before the invitation was sent."].Value;
        }

        // This covers attachments of every message for this customer, sent or queued. Sent
        // messages keep their row but lose their attachments.
        var messagesWithFiles = await _db.EmailOutboxAttachments
            .Where(a => _db.EmailOutbox.Any(m => m.Id == a.MessageId && m.RelatedCustomerId == customerId))
            .Select(a => a.MessageId)
            .Distinct()
            .ToListAsync(ct);

        // Every other message still queued for the customer, with or without files, is cancelled.
        // Its body is cleared so nothing of the customer is left to send.
        foreach (var message in await _db.EmailOutbox.Where(m => m.RelatedCustomerId == customerId && m.RelatedInvitationId == null && m.Status == EmailStatus.Pending).ToListAsync(ct))
        {
            message.Status = EmailStatus.Cancelled;
            message.BodyText = "";
            message.LastError = _L["Customer deleted before the email was sent."].Value;
        }

        await _db.EmailOutboxAttachments.Where(a => messagesWithFiles.Contains(a.MessageId)).ExecuteDeleteAsync(ct);
        await _db.Invitations.Where(i => i.CustomerId == customerId).ExecuteDeleteAsync(ct);

        // THE RECOGNITION, before the intakes: the doubt marks go first.
        var intakeIds = await _db.BulkIntakes.Where(b => b.CustomerId == customerId).Select(b => b.Id).ToListAsync(ct);
        // These are items in intakes of other customers that were assigned to this customer. Their
        // ids and intake ids are read now because the files are removed after the commit, when the
        // rows have already been stripped.
        var queueItems = await _db.BulkIntakeItems
            .Where(i => i.CustomerId == customerId && !intakeIds.Contains(i.BulkIntakeId))
            .Select(i => new { i.BulkIntakeId, i.Id })
            .ToListAsync(ct);
        // This is a count, not a list. For example, two own intakes with 30 and 10 items plus 5
        // assigned items give 45.
        var intakeItemIds = await _db.BulkIntakeItems.Where(i => intakeIds.Contains(i.BulkIntakeId)).Select(i => i.Id).CountAsync(ct) + queueItems.Count;
        var assignedIds = queueItems.Select(q => q.Id).ToList();
        // A doubt mark shares its Id with the recognition or intake item it is raised against.
        // That is why the marks must go before the recognitions and items they point at.
        await _db.RecognitionDoubtMarks.Where(m =>
                _db.DocumentRecognitions.Any(r => r.Id == m.Id && r.CustomerId == customerId) ||
                _db.BulkIntakeItems.Any(i => i.Id == m.Id && intakeIds.Contains(i.BulkIntakeId)) ||
                assignedIds.Contains(m.Id))
            .ExecuteDeleteAsync(ct);
        await _db.BulkIntakeItems.Where(i => intakeIds.Contains(i.BulkIntakeId)).ExecuteDeleteAsync(ct);
        await _db.BulkIntakePersons.Where(p => intakeIds.Contains(p.BulkIntakeId)).ExecuteDeleteAsync(ct);
        await _db.BulkIntakeChanges.Where(c => intakeIds.Contains(c.BulkIntakeId)).ExecuteDeleteAsync(ct);
        await _db.BulkIntakes.Where(b => intakeIds.Contains(b.Id)).ExecuteDeleteAsync(ct);

        // The items of other intakes that were assigned to this customer stay in their intake, stripped of everything that points at it.
        await _db.BulkIntakeItems.Where(i => assignedIds.Contains(i.Id)).ExecuteUpdateAsync(s => s
            .SetProperty(i => i.Status, BulkItemStatus.Deleted)
            .SetProperty(i => i.CustomerId, (Guid?)null)
            .SetProperty(i => i.PersonId, (Guid?)null)
            .SetProperty(i => i.UploadId, (Guid?)null)
            .SetProperty(i => i.Sender, (string?)null)
            .SetProperty(i => i.Subject, (string?)null)
            .SetProperty(i => i.Evidence, (string?)null)
            .SetProperty(i => i.KvkNumber, (string?)null)
            .SetProperty(i => i.PartnerHint, (string?)null)
            .SetProperty(i => i.EmployeeKey, (string?)null), ct);

        await _db.DocumentRecognitions.Where(r => r.CustomerId == customerId).ExecuteDeleteAsync(ct);
        await _db.TaxOverviewEntries.Where(e => e.CustomerId == customerId).ExecuteDeleteAsync(ct);
        await _db.Uploads.Where(u => u.CustomerId == customerId).ExecuteDeleteAsync(ct);
        await _db.UploadSessions.Where(u => u.CustomerId == customerId).ExecuteDeleteAsync(ct);
        await _db.UploadNotes.Where(n => n.CustomerId == customerId).ExecuteDeleteAsync(ct);
        await _db.UploadPolicies.Where(p => p.CustomerId == customerId).ExecuteDeleteAsync(ct);
        // The request uploads are reached through Request, so they must go before the
        // DocumentRequests rows.
        await _db.DocumentRequestUploads.Where(u => u.Request.CustomerId == customerId).ExecuteDeleteAsync(ct);
        await _db.DocumentRequests.Where(r => r.CustomerId == customerId).ExecuteDeleteAsync(ct);
        await _db.DocumentRequestBatches.Where(b => b.CustomerId == customerId).ExecuteDeleteAsync(ct);
        // Runs are found through their schedule, so they must go before the schedules.
        await _db.DocumentRequestScheduleRuns.Where(r => _db.DocumentRequestSchedules.Any(s => s.Id == r.ScheduleId && s.CustomerId == customerId)).ExecuteDeleteAsync(ct);
        await _db.DocumentRequestSchedules.Where(s => s.CustomerId == customerId).ExecuteDeleteAsync(ct);
        // The customer can sit on either side of a holding or relation, and both sides are
        // removed.
        await _db.CompanyCertificateHoldings.Where(h => h.StakCustomerId == customerId || h.HolderCustomerId == customerId).ExecuteDeleteAsync(ct);
        await _db.CompanyRelations.Where(r => r.CustomerId == customerId || r.HolderCustomerId == customerId).ExecuteDeleteAsync(ct);

        // A SUBSIDIARY loses its parent, and stays.
        await _db.Customers.Where(c => c.ParentCustomerId == customerId).ExecuteUpdateAsync(s => s.SetProperty(c => c.ParentCustomerId, _ => null).SetProperty(c => c.ParentSharePercent, _ => null), ct);

        // Only kept users whose home CustomerId is this customer need to move. First cannot miss,
        // because keep was built from affected.
        var moved = await _db.Users.Where(u => keep.Contains(u.Id) && u.CustomerId == customerId).ToListAsync(ct);
        foreach (var user in moved)
            user.CustomerId = affected.First(m => m.UserId == user.Id).CustomerId;

        // This save writes the cancelled mails and the moved users before the memberships and
        // accounts are deleted.
        await _db.SaveChangesAsync(ct);
        // Every kept member loses access to this company, whether or not their home customer
        // changed.
        foreach (var gone in keep)
            _audit.Add("access.removed", customerId, "AppUser", gone.ToString(), new { Reason = "company deleted" });

        // The accounts themselves: a person without a company is no longer a person of this portal.
        await _db.CustomerMemberships.Where(m => m.CustomerId == customerId).ExecuteDeleteAsync(ct);
        foreach (var account in accounts)
        {
            // UserManager saves on its own connection scope within the same context. A failure
            // throws before the commit, so the whole deletion rolls back.
            var deleted = await _users.DeleteAsync(account);
            if (!deleted.Succeeded)
                throw new InvalidOperationException($"Account {account.Email} could not be deleted: {string.Join("; ", deleted.Errors.Select(e => e.Description))}");
        }

        // The removal is only tracked here. It is written by the last SaveChanges together with
        // the audit and the notification.
        _db.Customers.Remove(customer);

        _audit.Add(
            "customer.deleted",
            customerId,
            "Customer",
            customerId.ToString(),
            new
            {
                removed.DisplayName,
                removed.CustomerKey,
                customer.Reference,
                removed.Users,
                removed.Files,
                Intakes = intakeIds.Count,
                IntakeItems = intakeItemIds,
                Folder = removed.SharePointFolderUrl ?? customer.SharePointFolderItemId,
            });

        // The notification is queued inside the transaction, so it is only sent if the deletion
        // commits.
        await _notifier.QueueAsync(
            customer,
            customer.AccountManagerId,
            "customer deleted",
            new[]
            {
                $"Name: {removed.DisplayName}",
                $"Accounts removed: {removed.Users}",
                removed.SharePointFolderUrl == null
                    ? "The files, if any, stay in SharePoint."
                    : $"The files stay in SharePoint: {removed.SharePointFolderUrl}",
            },
            ct);

        // This is the final save for the customer row, the audit entries and the queued
        // notification. The commit follows.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // AFTER the commit: ONLY the intake folders of this company — one folder that will not go does not roll back a deletion.
        foreach (var id in intakeIds)
        {
            // Only IO and permission errors are caught. Any other exception still escapes after
            // the commit, with the deletion already done.
            try
            {
                _intakeStorage.DeleteFolder(id);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning("The quarantine folder of intake {Id} could not be deleted with its company: {Type}", id, x.GetType().Name);
            }
        }

        // AND THE FILES OF THE ITEMS ASSIGNED TO IT: AFTER the commit, and only those — the other files of those intakes are not touched.
        foreach (var item in queueItems)
        {
            try
            {
                // Only the file of each assigned item is removed. The rest of that intake's files
                // are left alone.
                _intakeStorage.DeleteItem(item.BulkIntakeId, item.Id);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning("File {Id} of intake {Intake} could not be deleted with its company: {Type}", item.Id, item.BulkIntakeId, x.GetType().Name);
            }
        }

        // The values returned were captured before the deletion.
        return removed;
    }
}
