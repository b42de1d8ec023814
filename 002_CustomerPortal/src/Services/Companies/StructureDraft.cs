using System.Text.Json;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// The dashed boxes and their lines that a company's structure drawing holds beside its real
/// links, stored as JSON in <c>Customer.StructureDraft</c>.
/// </summary>
public sealed class StructureDraft
{
    public List<DraftBox> Boxes { get; set; } = [];

    public List<DraftLink> Links { get; set; } = [];

    /// <summary>Set once an example or an empty start was chosen.</summary>
    public bool Started { get; set; }

    /// <summary>The stored draft; an empty one when nothing or nothing readable is stored.</summary>
    public static StructureDraft Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new StructureDraft();
        try
        {
            var draft = JsonSerializer.Deserialize<StructureDraft>(json) ?? new StructureDraft();
            draft.Boxes ??= [];
            draft.Links ??= [];
            return draft;
        }
        catch (JsonException)
        {
            return new StructureDraft();
        }
    }

    public string Write() => JsonSerializer.Serialize(this);
}
