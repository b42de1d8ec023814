/*
 * Holds customer values as a mutable object that round-trips through JSON. ToJson writes it with
 * null properties left out, and Parse reads it back, returning null for blank or malformed input.
 * Values builds template Values from the given arguments plus the snapshot's fields, so a null
 * snapshot yields Gender.Unknown and null fields instead of failing. Both directions share one
 * options instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Mailings;

/// <summary>
/// The mergeable customer values a mailing can carry, stored as JSON.
/// </summary>
public sealed class MailingValueSnapshot
{
    /// <summary>
    /// Leaving nulls out shortens the stored JSON; when read back, an absent property keeps its
    /// default, which is null for every string.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Gender is a non-nullable value, so it is written even at its default.
    /// </summary>
    public Gender Gender { get; set; }
    public string? FirstName { get; set; }
    public string? NamePrefix { get; set; }
    public string? LastName { get; set; }
    public string? FullName { get; set; }
    public string? RegisteredName { get; set; }
    public string? LegalFormNl { get; set; }
    public string? LegalFormEn { get; set; }
    public string? KvkNumber { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? AdvisorEmail { get; set; }
    public string? OfficeName { get; set; }
    public string? OfficePhone { get; set; }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static MailingValueSnapshot? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            // Blank or whitespace input means no snapshot, not an error.
            return null;
        }
        try
        {
            // The JSON literal null also returns null here.
            return JsonSerializer.Deserialize<MailingValueSnapshot>(json, Json);
        }
        catch (JsonException)
        {
            // Malformed JSON gives the same null as missing input.
            return null;
        }
    }

    /// <summary>Template Values carrying the snapshotted customer data.</summary>
    public static MailingTemplates.Values Values(
        string companyName, string? contactName, string? advisor, string? portalLink,
        MailingValueSnapshot? s, DateOnly today) =>
        new(companyName, contactName, advisor, portalLink)
        {
            Gender = s?.Gender ?? Gender.Unknown,
            FirstName = s?.FirstName,
            NamePrefix = s?.NamePrefix,
            LastName = s?.LastName,
            FullName = s?.FullName,
            RegisteredName = s?.RegisteredName,
            LegalFormNl = s?.LegalFormNl,
            LegalFormEn = s?.LegalFormEn,
            KvkNumber = s?.KvkNumber,
            Address = s?.Address,
            City = s?.City,
            AdvisorEmail = s?.AdvisorEmail,
            OfficeName = s?.OfficeName,
            OfficePhone = s?.OfficePhone,
            Today = today
        };
}
