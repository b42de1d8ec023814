using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Recognition;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

public partial class KvkExtractImport
{
    /// A person already in the portal.
    private sealed record Known(
        Guid Id,
        string FirstName,
        string Initials,
        string? NamePrefix,
        string LastName,
        string DisplayName,
        DateOnly? DateOfBirth,
        string? PlaceOfBirth,
        string? CallName)
    {
        /// <summary>Whether the extract names this person: by the whole surname, or by one of its parts.</summary>
        public bool ShownBy(IReadOnlySet<string> surnames, IReadOnlySet<string> parts) =>
            surnames.Contains(NameKey(NamePrefix + LastName)) || SurnameParts(NamePrefix, LastName).Any(parts.Contains);
    }

    /// <summary>
    /// Outcome of applying the confirmed choices. Error must always be given as a non-null string;
    /// Message may be omitted and then stays null.
    /// </summary>
    public sealed record ApplyResult(string Error, string? Message = null);
}
