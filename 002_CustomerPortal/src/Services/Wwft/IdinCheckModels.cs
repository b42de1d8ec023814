namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Create a new record
/// </summary>
/// <param name="VerificationId">The record's Id</param>
/// <param name="CustomerId">The Customer</param>
/// <param name="On">The verification's date</param>
/// <param name="Name">The verified name</param>
/// <param name="DateOfBirth">The verified date of birth</param>
/// <param name="Address">The verified residential address</param>
/// <param name="Counts">Whether the verification fulfils the criterion now</param>
public sealed record IdinCheck(Guid VerificationId, Guid CustomerId,
                               DateOnly On,
                               string Name, DateOnly? DateOfBirth, string Address,
                               bool Counts);

/// <summary>
/// The data for the choice page
/// </summary>
/// <param name="Available">Whether Buyer can use iDIN</param>
/// <param name="Simulated">Whether the result is simulated</param>
/// <param name="PersonId">The Natural person, or null for the Buyer</param>
/// <param name="Back">The return path</param>
/// <param name="Last">The last check, if any</param>
/// <param name="Offer">Whether to offer the check</param>
public sealed record IdinChoiceModel(bool Available, bool Simulated, Guid? PersonId, string Back, IdinCheck? Last, bool Offer);

/// <summary>
/// The selection for the choice page
/// </summary>
/// <param name="PersonId">The Person, or <see langword="null"/> for the Buyer</param>
/// <param name="Back">The return path, if any</param>
public sealed record IdinChoiceFor(Guid? PersonId, string? Back = null);
