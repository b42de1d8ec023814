namespace CustomerPortal.Services.Companies;

/// <summary>
/// What makes a legal-form change more than a sentence about it — records the consequences
/// the change carries.
/// </summary>
public interface ILegalFormChangeHandler
{
    /// <summary>
    /// Runs after a legal-form change, to record its consequences.
    /// </summary>
    Task OnLegalFormChangedAsync(LegalFormChange change, CancellationToken ct = default);
}
