/*
 * Holds a company as an immutable record whose equality compares Id, Name and Contact together.
 */
namespace CustomerPortal.Services;

public sealed record PortalCompany(Guid Id, string Name, bool Contact);
