using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Shared;

/// <summary>One tile: a staff member's picture, or their initials where there is none.</summary>
/// <param name="Name">As the portal knows the person, so a tile reads the same way on each page.</param>
/// <param name="PhotoUrl">The picture's address, or <c>null</c> for the initials.</param>
/// <param name="Large">The larger tile.</param>
public record Avatar(string Name, string? PhotoUrl, bool Large = false)
{
    /// <summary>The initials the tile falls back on.</summary>
    public string Initials => ProfilePhotos.Initials(Name);
}
