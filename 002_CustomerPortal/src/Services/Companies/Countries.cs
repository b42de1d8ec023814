/*
 * Holds two fixed code lists, the countries a company location can be in and a wider set of
 * nationalities, and answers three lookups over them by scanning each list in order. IsKnown and
 * NationalityName trim and upper-case the code first, so " be " matches BE. Name compares the code
 * exactly as given, so "be" finds nothing and returns "be". When nothing matches, FirstOrDefault
 * yields a tuple whose text part is null, so both name lookups fall back to the code itself, and
 * to an empty string for a null code. Nationalities also covers codes missing from All, such as
 * AF, so a code can resolve in NationalityName yet fail IsKnown.
 */
using System.Collections.Generic;
using System.Linq;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// Both lists are static readonly, built once when the class is first used and shared by every
/// caller.
/// </summary>
public static class Countries
{
    /// <summary>
    /// Equals the code at the head of both All and Nationalities.
    /// </summary>
    public const string QuickNationality = "NL";

    /// <summary>ISO 3166-1 alpha-2, the countries a company location can be established in.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> All =
    [
        ("NL", "Netherlands"), ("BE", "Belgium"), ("DE", "Germany"), ("LU", "Luxembourg"),
        ("FR", "France"), ("GB", "United Kingdom"), ("AT", "Austria"), ("CH", "Switzerland"),
        ("DK", "Denmark"), ("ES", "Spain"), ("FI", "Finland"), ("IE", "Ireland"), ("IT", "Italy"),
        ("NO", "Norway"), ("PL", "Poland"), ("PT", "Portugal"), ("SE", "Sweden"), ("US", "United States"),
    ];

    /// <summary>A person's nationality by country code.</summary>
    public static readonly IReadOnlyList<(string Code, string Nationality)> Nationalities =
    [
        ("NL", "Dutch"), ("AF", "Afghan"), ("AL", "Albanian"), ("DZ", "Algerian"), ("US", "American"),
        ("AR", "Argentine"), ("AU", "Australian"), ("AT", "Austrian"), ("BY", "Belarusian"), ("BE", "Belgian"),
        ("BA", "Bosnian"), ("BR", "Brazilian"), ("GB", "British"), ("BG", "Bulgarian"), ("CA", "Canadian"),
        ("CV", "Cape Verdean"), ("CN", "Chinese"), ("CO", "Colombian"), ("HR", "Croatian"), ("CY", "Cypriot"),
        ("CZ", "Czech"), ("DK", "Danish"), ("DO", "Dominican"), ("EG", "Egyptian"), ("ER", "Eritrean"),
        ("EE", "Estonian"), ("ET", "Ethiopian"), ("PH", "Filipino"), ("FI", "Finnish"), ("FR", "French"),
        ("DE", "German"), ("GH", "Ghanaian"), ("GR", "Greek"), ("HU", "Hungarian"), ("IS", "Icelandic"),
        ("IN", "Indian"), ("ID", "Indonesian"), ("IR", "Iranian"), ("IQ", "Iraqi"), ("IE", "Irish"),
        ("IL", "Israeli"), ("IT", "Italian"), ("JP", "Japanese"), ("LV", "Latvian"), ("LT", "Lithuanian"),
        ("LU", "Luxembourgish"), ("MK", "Macedonian"), ("MT", "Maltese"), ("MD", "Moldovan"), ("MA", "Moroccan"),
        ("NZ", "New Zealander"), ("NG", "Nigerian"), ("NO", "Norwegian"), ("PK", "Pakistani"), ("PL", "Polish"),
        ("PT", "Portuguese"), ("RO", "Romanian"), ("RU", "Russian"), ("RS", "Serbian"), ("SK", "Slovak"),
        ("SI", "Slovenian"), ("SO", "Somali"), ("ZA", "South African"), ("KR", "South Korean"), ("ES", "Spanish"),
        ("SR", "Surinamese"), ("SE", "Swedish"), ("CH", "Swiss"), ("SY", "Syrian"), ("TH", "Thai"),
        ("TN", "Tunisian"), ("TR", "Turkish"), ("UA", "Ukrainian"), ("VE", "Venezuelan"), ("VN", "Vietnamese"),
    ];

    /// <summary>Whether the code is a country we offer.</summary>
    public static bool IsKnown(string? code) => code != null && All.Any(c => c.Code == code.Trim().ToUpperInvariant());

    /// <summary>The country name for a code, or the code itself when we don't know it.</summary>
    public static string Name(string? code) => All.FirstOrDefault(c => c.Code == code).Name ?? code ?? "";

    /// <summary>The nationality a code means, or the code itself when we don't know it.</summary>
    public static string NationalityName(string? code) => Nationalities.FirstOrDefault(c => c.Code == code?.Trim().ToUpperInvariant()).Nationality ?? code ?? "";
}
