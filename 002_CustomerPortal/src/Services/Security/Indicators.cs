using CustomerPortal.Data;
using CustomerPortal.Services.Backup;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Security;
/// <summary>
/// Used where nothing can report on backups; both answers are Unknown, not a good or bad state.
/// </summary>
public sealed class UnknownBackupHardeningStatus : IBackupHardeningStatus
{
    public Task<BackupPasswordStrength> PasswordStrengthAsync(CancellationToken ct = default)
        => Task.FromResult(BackupPasswordStrength.Unknown);

    public Task<BackupLocationState> LocationAsync(CancellationToken ct = default)
        => Task.FromResult(BackupLocationState.Unknown);
}

/// <summary>
/// No answer at all: an instance that has asked nothing has no opinion for the page to report.
/// </summary>
public sealed class UnknownAdvisorScopeStatus : IAdvisorScopeStatus
{
    public Task<IReadOnlyList<string>?> AdvisorsSeeingAllClientsAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<string>?>(null);
}

/// <summary>
/// A relay that will not say whether it checks the sender cannot be asked the question the
/// indicator exists to ask, which is not the same as asking it and receiving "no".
/// </summary>
public sealed class UnknownIncomingMailSenderCheckStatus : IIncomingMailSenderCheckStatus
{
    public Task<bool?> SenderCheckOnAsync(CancellationToken ct = default)
        => Task.FromResult<bool?>(null);
}

public sealed class BackupHardeningStatus : IBackupHardeningStatus
{
	private readonly BackupSettingsStore _store;

	public BackupHardeningStatus(BackupSettingsStore store) => _store = store;

	public async Task<BackupPasswordStrength> PasswordStrengthAsync(CancellationToken ct = default)
	{
		var s = await _store.GetSecurityAsync(ct);
		// No password is None whatever PasswordStrong says; only a set password is rated Strong or
		// Weak.
		return !s.PasswordSet ? BackupPasswordStrength.NotSet : s.PasswordStrong ? BackupPasswordStrength.Strong : BackupPasswordStrength.Weak;
	}

	public async Task<BackupLocationState> LocationAsync(CancellationToken ct = default)
	{
		var s = await _store.GetSecurityAsync(ct);
		// Local is reported whenever SharePoint is not used, even if SharePointLocked is set.
		return !s.UsesSharePoint ? BackupLocationState.NotSharePoint : s.SharePointLocked ? BackupLocationState.FolderClosed : BackupLocationState.FolderOpen;
	}
}

/// <summary>
/// Read from the account managers themselves, not a copy of them - a copy could only ever
/// fall out of step.
/// </summary>
public sealed class AdvisorScopeStatus : IAdvisorScopeStatus
{
	private readonly AppDbContext _db;

	public AdvisorScopeStatus(AppDbContext db) => _db = db;

	public async Task<IReadOnlyList<string>?> AdvisorsSeeingAllClientsAsync(CancellationToken ct = default)
	{
		// Inactive managers are left out, since they cannot see anything; names come sorted for a
		// stable list.
		return await _db.AccountManagers
			.AsNoTracking()
			.Where(m => m.IsActive && m.SeesAllCustomers)
			.OrderBy(m => m.DisplayName)
			.Select(m => m.DisplayName)
			.ToListAsync(ct);
	}
}

/// <summary>
/// The relay this instance hands mail to checks the sender; the answer is fixed.
/// </summary>
public sealed class IncomingMailSenderCheckStatus : IIncomingMailSenderCheckStatus
{
	/// <summary>
	/// Always true, unlike the unknown variant's null; register it only where the relay really
	/// checks.
	/// </summary>
	public Task<bool?> SenderCheckOnAsync(CancellationToken ct = default) => Task.FromResult<bool?>(true);
}
