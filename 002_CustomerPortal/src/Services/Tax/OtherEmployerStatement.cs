/*
 * Immutable statement recognized from an upload, with nullable link details and a suggested person
 * id.
 */
namespace CustomerPortal.Services.Tax;

public sealed record OtherEmployerStatement(
    Guid                RecognitionId,
    Guid                UploadId,
    Guid                CustomerId,
    string              FileName,
    string              Issuer,
    int?                Year,
    Guid?               LinkedPersonId,
    string?             LinkedName,
    DateTimeOffset?     LinkedAt,
    string?             LinkedBy,
    Guid?               SuggestedPersonId
)
{
    /// <summary>
    /// Not a constructor parameter, so it stays false unless set in an initializer.
    /// </summary>
    public bool LinkedByPortal { get; init; }
}
