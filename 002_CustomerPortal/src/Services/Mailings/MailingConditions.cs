using System.Text.Json;
using System.Text.Json.Serialization;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Mailings;

/// <summary>
/// Filter-Bedingungen eines Verteilers — als JSON abgelegt.
/// </summary>
public class MailingConditions
{
    public List<CustomerStatus> Statuses { get; set; } = [];
    public List<Guid> AccountManagerIds { get; set; } = [];
    public List<LegalForm> LegalForms { get; set; } = [];
    public string? Language { get; set; }
    public Guid? GroupCustomerId { get; set; }
    public string? City { get; set; }
    public DateOnly? CreatedFrom { get; set; }
    public DateOnly? CreatedBefore { get; set; }
    /// <summary>„hat in den letzten X Tagen eingelesen" — für Erinnerungs-Verteiler.</summary>
    public int? UploadedWithinDays { get; set; }
    /// <summary>„hat seit X Tagen nichts eingelesen" — für Erinnerungs-Verteiler.</summary>
    public int? NoUploadWithinDays { get; set; }

    /// <summary>Ohne Status-Auswahl gilt nur „Aktiv"; StructureOnly wird stets ausgenommen.</summary>
    public IReadOnlyList<CustomerStatus> EffectiveStatuses => Statuses.Count > 0
        ? Statuses.Where(s => s != CustomerStatus.StructureOnly).ToList()
        : [CustomerStatus.Active];

    /// <summary>
    /// Empty lists are still written, so a saved empty Statuses list reads back empty and again
    /// means Active only.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static MailingConditions Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new MailingConditions();
        // Null, blank, malformed or literal "null" JSON all yield empty conditions, which
        // EffectiveStatuses turns into Active only.
        try { return JsonSerializer.Deserialize<MailingConditions>(json, Json) ?? new MailingConditions(); }
        catch (JsonException) { return new MailingConditions(); }
    }

    /// <summary>
    /// Null properties are left out of the stored JSON; Parse reads the missing keys back as null,
    /// so a round trip keeps the same conditions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
}
