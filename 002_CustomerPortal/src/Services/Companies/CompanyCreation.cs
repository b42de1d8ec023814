using System.Security.Cryptography;
using CustomerPortal.Data;
using CustomerPortal.Services.Licensing;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// Brand-new customers. The customer is saved before its folder is made, so a folder
/// failure leaves the customer in place.
/// </summary>
public class CompanyCreation
{
    private readonly AppDbContext _db;
    private readonly AuditLog _audit;
    private readonly Notifier _notifier;
    private readonly SharePointFolders _folders;
    private readonly LicenseService _licenses;
    private readonly RestrictedMode _restricted;

    public CompanyCreation(AppDbContext db, AuditLog audit, Notifier notifier, SharePointFolders folders, LicenseService licenses, RestrictedMode restricted)
    {
        _db = db; _audit = audit; _notifier = notifier; _folders = folders; _licenses = licenses; _restricted = restricted;
    }

    /// <summary>Checks whether the licence allows adding a customer.</summary>
    public Task<string?> CheckLicenseAsync(CancellationToken ct = default)
        => _licenses.CheckAddCustomerAsync(ct);

    /// <summary>
    /// The key is "C" plus six characters from a 32-letter alphabet that leaves out I, O, 0 and 1,
    /// so about a billion keys are possible.
    /// </summary>
    public async Task<string> NewCustomerKeyAsync(CancellationToken ct = default)
    {
        // RandomNumberGenerator rather than Random: an ID a customer holds is one a
        // person can read out, so it must not be guessable from the ones around it.
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // A clash only costs another draw, but the check and the later insert are separate steps,
        // so two callers can still pick the same key.
        while (true)
        {
            string key = "C" + RandomNumberGenerator.GetString(chars, 6);
            bool taken = await _db.Customers.AnyAsync(c => c.CustomerKey == key, ct);
            if (!taken) return key;
        }
    }

    /// <summary>
    /// Creates the customer, then makes its folder – committed as two steps so that a
    /// folder failure leaves the customer in place.
    /// </summary>
    public async Task<FolderResult> CreateAsync(Customer customer, object details, CancellationToken ct = default)
    {
        // AddAsync saves nothing; this save commits the row before the folder is attempted, so a
        // folder failure cannot undo it.
        await AddAsync(customer, details, ct);
        await _db.SaveChangesAsync(ct);
        return await EnsureFolderAsync(customer.Id, ct);
    }

    /// <summary>
    /// Adds the customer – only the row, the audit note and the queued notice. An active
    /// customer must first be allowed by restricted mode. Saving and the folder belong to
    /// the caller.
    /// </summary>
    public async Task AddAsync(Customer customer, object details, CancellationToken ct = default)
    {
        // Only an active customer needs restricted-mode approval; other statuses are added without
        // the check.
        if (customer.Status == CustomerStatus.Active)
            await _restricted.EnsureAllowedAsync(RestrictedAction.NewClient, ct);

        // A customer already tracked by the context is not added a second time.
        if (_db.Entry(customer).State == EntityState.Detached)
            _db.Customers.Add(customer);

        // customer.Id is read here, before any save in this method, so it must already be set when
        // AddAsync is called.
        _audit.Add("customer.created", customer.Id, "Customer", customer.Id.ToString(), details);
        // The notice is only queued; whether it is ever sent rests with the caller's save.
        await _notifier.QueueAsync(customer, customer.AccountManagerId,
            "new customer assigned to you", ["Name: " + customer.DisplayName], ct);
    }

    public Task<FolderResult> EnsureFolderAsync(Guid customerId, CancellationToken ct = default)
        => _folders.EnsureAsync(customerId, ct: ct);
}
