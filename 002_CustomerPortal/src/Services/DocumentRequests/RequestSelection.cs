using System.Text.Json;
using System.Text.Json.Serialization;
using CustomerPortal.Data;

namespace CustomerPortal.Services.DocumentRequests;

/// <summary>
/// The criteria a campaign is built from, as composed: the request templates the secretary ticked
/// and whether each takes effect by its own test or sight unseen. Stored on the campaign exactly as
/// it was, so the page can re-aim from it and the record says why a company was asked.
/// </summary>
public class RequestSelection
{
    /// <summary>The form and the maturity schedule feed their templates by their own test.</summary>
    public List<LegalForm> LegalForms { get; set; } = [];
    public bool Employer { get; set; }
    public bool Landlord { get; set; }
    public bool Zzp { get; set; }

    /// <summary>
    /// True takes effect a template only when the company fits it; false takes on every company.
    /// For the lists and the fiscal consolidation unity — places the data does not yet say.
    /// </summary>
    public bool OnlyApplicable { get; set; } = true;

    /// <summary>A consolidating unity's order is placed with its parent; its members get a transmittal list instead.</summary>
    public Guid? GroupCustomerId { get; set; }

    /// <summary>The responsible accountants the campaign is for; empty means every account manager.</summary>
    public List<Guid> AccountManagerIds { get; set; } = [];

    /// <summary>
    /// Both sides use default options: property names stay as declared and Parse matches them
    /// case-sensitively. Renaming a property means stored campaigns lose that value.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this);

    public static RequestSelection Parse(string? json)
    {
        // Null, blank or malformed JSON and a literal null all give the default selection
        // (OnlyApplicable true, empty lists) instead of failing. Only JsonException is caught.
        try { return string.IsNullOrWhiteSpace(json) ? new() : JsonSerializer.Deserialize<RequestSelection>(json) ?? new(); }
        catch (JsonException) { return new(); }
    }
}
