using System;
using System.Linq;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Display names for natural persons, composed from the stored name
/// parts. The initials are kept, and used when there is no first name.
/// </summary>
public static class PersonNames
{
    /// <summary>
    /// First name (or the initials), optional prefix, last name.
    /// </summary>
    public static string Compose(string firstName, string initials, string prefix, string lastName)
        => Compose(firstName, initials, prefix, lastName, null);

    /// <summary>
    /// First name (or the initials), optional prefix, last name. A call
    /// name that differs goes first, with the first name in brackets.
    /// </summary>
    public static string Compose(string firstName, string initials, string prefix, string lastName, string callName)
    {
        var head = Clean(firstName) ?? Clean(initials);
        var call = Clean(callName);
        // A call name equal to the first name, ignoring case, adds nothing. "Bob" with "Robert"
        // gives "Bob (Robert)", and with no first name or initials just "Bob".
        if (call != null && !string.Equals(call, head, StringComparison.OrdinalIgnoreCase))
            head = head == null ? call : $"{call} ({head})";
        return string.Join(" ", new[] { head, Clean(prefix), Clean(lastName) }.Where(x => x != null));
    }

    /// <summary>
    /// Sets <see cref="Person.DisplayName"/> from the parts. One place,
    /// so every page always says the same name. Falls back to the
    /// e-mail address, or <c>?</c>.
    /// </summary>
    public static void Apply(Person person)
    {
        // First and last name are stored as empty strings, never null. The other parts may become
        // null.
        person.FirstName = Clean(person.FirstName) ?? "";
        person.Initials = Clean(person.Initials);
        person.NamePrefix = Clean(person.NamePrefix);
        person.LastName = Clean(person.LastName) ?? "";
        person.CallName = Clean(person.CallName);
        person.DisplayName = Compose(person.FirstName, person.Initials, person.NamePrefix, person.LastName, person.CallName);
        // Only an empty composed name falls back, and a missing e-mail gives "?".
        if (person.DisplayName.Length == 0)
            person.DisplayName = person.Email ?? "?";
    }

    /// <summary>
    /// Distributes an imported name into first name / prefix / last
    /// name. The last word is the last name; the lowercase words right
    /// before it are the prefix, and everything before those is the
    /// first name (or initials).
    /// </summary>
    public static (string first, string prefix, string last) Split(string fullName)
    {
        var words = (fullName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0)
            return ("", null, "");
        if (words.Length == 1)
            return (words[0], null, "");
        var last = words.Length - 1;
        var prefix = last;
        // prefix stops at 1, so the first word always stays the first name. "Jan van der Berg"
        // gives "Jan", "van der", "Berg"; "van Berg" gives "van", no prefix, "Berg".
        while (prefix > 1 && words[prefix - 1].Length > 0 && char.IsLower(words[prefix - 1][0]))
            prefix--;
        return (
            string.Join(" ", words[..prefix]),
            prefix < last ? string.Join(" ", words[prefix..last]) : null,
            words[last]);
    }

    public static string AvatarLetters(string firstName, string lastName, string displayName)
    {
        // This takes at most two letters, one from each non-blank part. "anna" and "de Vries" give
        // "AD".
        var letters = string.Concat(new[] { firstName, lastName }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => char.ToUpperInvariant(x.Trim()[0])));
        if (letters.Length == 0 && !string.IsNullOrWhiteSpace(displayName))
            letters = char.ToUpperInvariant(displayName.Trim()[0]).ToString();
        return letters.Length > 0 ? letters : "?";
    }

    /// <summary>
    /// Age in whole years. Until <paramref name="dateOfDeath"/> is set,
    /// "today" is the end of the interval, so an age keeps ticking
    /// instead of freezing on the day the record was created.
    /// </summary>
    public static int? Age(DateOnly? dateOfBirth, DateOnly today, DateOnly? dateOfDeath = null)
    {
        if (dateOfBirth is not { } from)
            return null;
        var to = dateOfDeath ?? today;
        var years = to.Year - from.Year;
        // This steps back one year when the birthday hasn't come yet this year. Born 2000-06-15,
        // on 2024-06-14 the age is 23, and on 2024-06-15 it is 24.
        if (to < from.AddYears(years))
            years--;
        // A birth date after "to" gives null rather than a negative age.
        return years >= 0 ? years : null;
    }

    /// <summary>
    /// The parts are stored trimmed and without control characters.
    /// </summary>
    private static string Clean(string value)
        => string.IsNullOrWhiteSpace(value) ? null : new string(value.Trim().Where(c => !char.IsControl(c)).ToArray());
}
