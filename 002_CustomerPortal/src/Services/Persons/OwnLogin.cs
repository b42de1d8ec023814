using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;
/// <summary>A successful sign-in by a person at their own saved email, with the person and the
/// customer it belongs to.</summary>
public sealed record OwnLogin(Guid UserId, string Email, string Language, bool StakeholderOnly,
    Person Person, Customer Customer);
