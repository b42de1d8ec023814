/*
 * Holds the editable fields of a company location, with data-annotation limits that model
 * validation checks, and copies a stored CompanyLocation into a new input through From so an edit
 * form starts from the saved values.
 */
using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;

/// <summary>The fields of a company location as the staff page edits them.</summary>
public class LocationInput
{
    [StringLength(200)]
    [Display(Name = "Name or trade name")]
    public string? Name { get; set; }

    [StringLength(200)]
    [Display(Name = "Street")]
    public string? Street { get; set; }

    [StringLength(20)]
    [Display(Name = "House number")]
    public string? HouseNumber { get; set; }

    [StringLength(20)]
    [Display(Name = "Addition")]
    public string? HouseNumberAddition { get; set; }

    [StringLength(20)]
    [Display(Name = "Postcode")]
    public string? Postcode { get; set; }

    [StringLength(100)]
    [Display(Name = "City")]
    public string? City { get; set; }

    /// <summary>
    /// Country has no length limit and starts as "NL" only for an input built with new, because
    /// From overwrites it with the stored value.
    /// </summary>
    [Display(Name = "Country")]
    public string Country { get; set; } = "NL";

    [StringLength(20)]
    [Display(Name = "Vestigingsnummer (optional)")]
    public string? Vestigingsnummer { get; set; }

    [Display(Name = "Main location (hoofdvestiging)")]
    public bool IsMain { get; set; }

    [Display(Name = "Active")]
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// The pattern ends in *, so an empty string matches; "+31 (0)20-123" passes, while "020x"
    /// fails because of the letter.
    /// </summary>
    [StringLength(40)]
    [RegularExpression(@"^[0-9+()\-. /]*$", ErrorMessage = "Use digits, spaces and + ( ) - . / only.")]
    [Display(Name = "Phone")]
    public string? Phone { get; set; }

    [EmailAddress]
    [StringLength(320)]
    [Display(Name = "Email address")]
    public string? Email { get; set; }

    /// <summary>
    /// Copies every property of this class one-to-one without trimming or converting, so a stored
    /// value longer than a limit above only fails when the input is validated.
    /// </summary>
    public static LocationInput From(CompanyLocation l) => new()
    {
        Name = l.Name,
        Street = l.Street,
        HouseNumber = l.HouseNumber,
        HouseNumberAddition = l.HouseNumberAddition,
        Postcode = l.Postcode,
        City = l.City,
        Country = l.Country,
        Vestigingsnummer = l.Vestigingsnummer,
        IsMain = l.IsMain,
        Phone = l.Phone,
        Email = l.Email,
        IsActive = l.IsActive,
    };
}
