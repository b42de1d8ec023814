using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Services.Wwft;

/// <summary>How someone holds control of the client (KvK-Evaluatieschema UBO-gegevens).</summary>
public enum UboBasis
{
    /// <summary>
    /// Display names are what the user sees; the member names are what gets stored.
    /// </summary>
    [Display(Name = "Shares / economic interest")] Ownership,
    [Display(Name = "Voting rights")] VotingRights,
    [Display(Name = "Other actual control")] Control,
    [Display(Name = "Pseudo-UBO")] Pseudo,
}

/// <summary>Where a UBO row came from.</summary>
public enum UboSourceKind
{
    /// <summary>
    /// Manual rows are entered by hand; the others come from KvK data.
    /// </summary>
    Manual,
    KvkUboExtract,
    KvkUboJson,
}

public static class UboBasisNames
{
    /// <summary>The ground's display name, as the user sees it (the member name is what gets stored).</summary>
    public static string Name(this UboBasis basis) => CustomerPortal.Services.Persons.EnumNames.Name(basis);
}
