/*
 * Person id, name and integer rank; record equality compares all three values.
 */
namespace CustomerPortal.Services.Tax;

public sealed record StatementPerson(Guid PersonId, string Name, int Rank);
