using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Input model for creating or updating a person.
/// </summary>
public sealed record PersonInput(
	string Initials,
	string FirstName,
	string? NamePrefix,
	string LastName,
	DateOnly? DateOfBirth,
	string? PlaceOfBirth,
	string Nationality,
	string? Email,
	string? Phone,
	string? Street,
	string? HouseNumber,
	string? Postcode,
	string? City,
	string? Country,
	Guid? AccountManagerId,
	DateOnly? DateOfDeath,
	string? Notes,
	string? CallName = null,
	Gender Gender = Gender.Unknown);
