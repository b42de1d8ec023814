/*
 * Packs a person's id, display name, avatar letters and photo version into one immutable record.
 */
using System;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

public sealed record PersonAvatar(Guid PersonId, string Name, string Letters, string PhotoVersion, bool Large = false)
{
    /// <summary>
    /// Letters are the first and last name initials, else the display name's first character, else
    /// "?".
    /// </summary>
    public static PersonAvatar For(Person p, string photoVersion, bool large = false)
        => new(p.Id, p.DisplayName, PersonNames.AvatarLetters(p.FirstName, p.LastName, p.DisplayName), photoVersion, large);
}
