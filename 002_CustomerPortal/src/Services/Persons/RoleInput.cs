using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Input model for creating or updating a person-customer role link.
/// </summary>
public sealed record RoleInput(
	Guid PersonId,
	Guid CustomerId,
	CompanyRole Role,
	decimal? SharePercent = null,
	bool IsUbo = false,
	string? Title = null,
	DateOnly? StartDate = null,
	DateOnly? EndDate = null);
