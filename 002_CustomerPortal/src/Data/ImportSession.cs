/*
 * Entity for one import by a user: the uploaded data and its result in protected form, the column
 * mapping as JSON, an expiry time, and when the import ran.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

public class ImportSession
{
    public Guid Id { get; set; }
    public Guid CreatedByUserId { get; set; }
    public string? ProtectedData { get; set; }
    public string FileName { get; set; } = "";
    public string? MappingJson { get; set; }
    public string? ProtectedResult { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? ImportedAt { get; set; }
}
