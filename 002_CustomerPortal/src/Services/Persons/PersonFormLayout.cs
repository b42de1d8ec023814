using System.Collections.Frozen;
using System.Collections.Generic;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// How the person form is grouped and sized: the groups with their
/// rows of fields, the column width of each field, and which fields
/// may stay empty.
/// </summary>
public static class PersonFormLayout
{
    /// <summary>
    /// Street, City and Country sit after the number in this order. The address group's single row
    /// is this same array, so reordering it reorders the form.
    /// </summary>
    public static readonly string[] AddressFields = ["Postcode", "HouseNumber", "Street", "City", "Country"];

    public static readonly IReadOnlyList<(string Id, string Title, string Icon, string[][] Rows)> Groups =
    [
        ("name", "Name", "👤", [["Initials", "FirstName", "CallName"], ["NamePrefix", "LastName", "Gender"]]),
        ("birth", "Birth and nationality", "🎂", [["DateOfBirth", "PlaceOfBirth", "Nationality"]]),
        ("contact", "Contact details", "✉️", [["Email", "Phone"]]),
        ("address", "Address", "🏠", [AddressFields]),
        ("relation", "Relation", "💑", [["RelationSince", "RelationKind"]]),
    ];

    /// <summary>
    /// Column classes for a field, per screen size. The classes stay
    /// literal strings.
    /// </summary>
    public static string Width(string field) => field switch
    {
        "Initials" or "NamePrefix" => "col-4 col-sm-3 col-lg-2",
        "LastName" or "FirstName" => "col-8 col-sm-5 col-lg-5",
        "CallName" or "Gender" => "col-12 col-sm-4 col-lg-3",
        "DateOfBirth" or "PlaceOfBirth" => "col-6 col-sm-4 col-lg-3",
        "Nationality" => "col-12 col-sm-4 col-lg-4",
        "Email" => "col-12 col-sm-7 col-lg-6",
        "Phone" => "col-12 col-sm-5 col-lg-4",
        "Postcode" => "col-5 col-sm-3 col-lg-2",
        "HouseNumber" => "col-4 col-sm-2 col-lg-2",
        AdditionField => "col-3 col-sm-2 col-lg-2",
        "Street" => "col-12 col-sm-7 col-lg-6",
        "City" or "Country" => "col-12 col-sm-5 col-lg-4",
        _ => "col-12 col-sm-6 col-lg-4",
    };

    /// <summary>
    /// Width matches on this constant, so renaming it changes the key for both the column class and
    /// the optional set.
    /// </summary>
    public const string AdditionField = "HouseNumberAddition";

    public static readonly IReadOnlySet<string> OptionalFields =
        new HashSet<string>([AdditionField, "NamePrefix", "CallName", "Phone2", "Country", "PreferredLanguage", "InvoiceEmail", "Website"], System.StringComparer.Ordinal);

    /// <summary>
    /// A null or empty field name counts as optional, so a nameless input never blocks saving.
    /// </summary>
    public static bool IsOptional(string field) => string.IsNullOrEmpty(field) || OptionalFields.Contains(field);

    /// <summary>
    /// Folds the separate addition input back into the value that gets
    /// saved. <c>5</c> and <c>bis</c> are one thing on paper, and storing
    /// them apart would make every label say which to join again.
    /// </summary>
    public static void MergeAddition(IDictionary<string, string> values, string numberKey = "HouseNumber", string additionKey = AdditionField)
    {
        // The addition key is removed even when its value is blank, so it is never saved as a
        // field of its own.
        if (!values.Remove(additionKey, out var addition) || string.IsNullOrWhiteSpace(addition))
            return;
        // A missing number leaves number null, and JoinNumber receives it as null.
        values.TryGetValue(numberKey, out var number);
        values[numberKey] = CompanyLocation.JoinNumber(number, addition);
    }
}
