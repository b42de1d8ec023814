namespace CustomerPortal.Services.Companies;

using CustomerPortal.Data;

/// <summary>
/// Legal form changed. Who changed it, on which company, from what to what.
/// </summary>
public class LegalFormChangeAudit(AuditLog audit) : ILegalFormChangeHandler
{
    /// <summary>
    /// The event name is stored in the audit log, so renaming it splits old and new entries under
    /// two names.
    /// </summary>
    public const string Event = "customer.legal_form_changed";

    /// <summary>
    /// Logs unconditionally, even when Before equals After, unlike the structure check beside it.
    /// </summary>
    public Task OnLegalFormChangedAsync(LegalFormChange change, CancellationToken ct = default) =>
        audit.WriteAsync(Event, change.CustomerId, nameof(CompanyProfile), change.CustomerId.ToString(),
            new { Before = change.Before.ToString(), After = change.After.ToString(), change.ByName, change.Source }, null, null, ct);
}
