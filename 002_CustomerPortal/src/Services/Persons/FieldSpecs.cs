using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// A badge, and optionally a hint, shown beside one field.
/// </summary>
public sealed record FieldNote(string Badge, string BadgeClass = "text-bg-secondary", string? Hint = null);

/// <summary>
/// Nationality select.
/// </summary>
public sealed record NationalitySelect(string Id, string Name, string? Value, bool Small = false);

/// <summary>
/// An address form. A view hands this an id prefix and how to name and fill
/// each input.
/// </summary>
public sealed record AddressForm(
    string IdPrefix,
    Func<string, string> NameOf,
    Func<string, string?> Value)
{
    /// <summary>
    /// By default no field gets a badge.
    /// </summary>
    public Func<string, FieldNote?> Note { get; init; } = _ => null;

    public bool Small { get; init; }

    /// <summary>
    /// Country is shown unless a view turns it off.
    /// </summary>
    public bool ShowCountry { get; init; } = true;
}

/// <summary>
/// A list of label/value fields. A view hands this the fields and how to look
/// up each value. Inputs are named <c>Values[Field]</c> unless told otherwise.
/// </summary>
public sealed record PersonFieldsForm(
    string IdPrefix,
    IReadOnlyList<(string Field, string Label)> Fields,
    Func<string, string?> Value)
{
    public Func<string, FieldNote?> Note { get; init; } = _ => null;
    /// <summary>
    /// Matches the Values[Field] binding shape; override when posting to a different model.
    /// </summary>
    public Func<string, string> NameOf { get; init; } = f => $"Values[{f}]";
    /// <summary>
    /// Unlike the address form, this list renders small unless told otherwise.
    /// </summary>
    public bool Small { get; init; } = true;
}
