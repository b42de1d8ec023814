namespace CustomerPortal.Services.Tax;

/// <summary>
/// A child's date of birth found in an imported return that the filer may accept onto
/// the person, with the name of the file it came from.
/// </summary>
public sealed record BirthDateProposal(Guid PersonId, string Name, DateOnly Date, string FileName);
