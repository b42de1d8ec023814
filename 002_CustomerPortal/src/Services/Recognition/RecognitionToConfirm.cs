using CustomerPortal.Data;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// The recognitions of a client that wait for staff to confirm the request they were matched to:
/// read, with a suggested request, and not confirmed yet (DocumentRequests/Index writes the confirmation).
/// </summary>
public static class RecognitionToConfirm
{
    public static IQueryable<DocumentRecognition> Query(AppDbContext db, Guid customerId) =>
        db.DocumentRecognitions.Where(r => r.CustomerId == customerId
            && r.Status == RecognitionStatus.Done
            && r.SuggestedRequestId != null
            && r.ConfirmedAt == null);
}
