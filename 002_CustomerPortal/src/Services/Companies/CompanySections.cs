using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// <para>The keys of the sections of a company's data.</para>
/// </summary>
public static class CompanySections
{
    /// <summary>
    /// These strings are the stored keys of the sections. Changing one breaks the match with data
    /// saved under the old key.
    /// </summary>
    public const string General = "general";
    public const string Office = "office";
    public const string Address = "address";
    public const string Bank = "bank";
    public const string Logo = "logo";
    public const string Wwft = "wwft";
    public const string Structure = "structure";
    /// <summary>
    /// The key is "sbi", not the member name.
    /// </summary>
    public const string Activities = "sbi";
    public const string Locations = "locations";

    /// <summary>
    /// The sections that hold fields.
    /// </summary>
    public static readonly IReadOnlyList<string> WithFields =
    [
        General, Office, Address, Bank, Wwft
    ];
}

/// <summary>
/// <para>A field of a company: its key, label and section, how it is shown, what the customer may do with it, whether it is
/// on the company's profile, and its maximum length, 200 by default.</para>
/// </summary>
public sealed record CompanyField(string Key, string Label, string Section, CompanyFieldKind Kind, ClientAccess Client, bool OnProfile, int MaxLength = 200)
{
    /// <summary>
    /// The name of the field in a proposal, <c>Company.{Key}</c>.
    /// </summary>
    /// <value>The proposal field.</value>
    public string ProposalField => "Company." + Key;
}
