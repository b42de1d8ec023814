/*
 * Declares an immutable value-equality record holding an id, name, active flag and From/To
 * integers.
 */
namespace CustomerPortal.Services.Documents;

public sealed record RenumberRow(Guid Id, string Name, bool Active, int From, int To);
