/*
 * Keeps each user's parsed upload as a database session whose contents are serialized to JSON and
 * encrypted with a Data Protection protector. CreateAsync first removes expired sessions, then
 * stores the new one and records an audit entry. Later calls fetch the session through GetAsync,
 * read the file back, save a column mapping and, after import, swap the parsed data for the
 * encrypted result. Each saved mapping is also copied into a settings row keyed by a hash of the
 * normalized headers, so a later file with the same headers can recall it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Imports;

/// <summary>
/// Import sessions kept in the database, their contents protected with Data Protection.
/// </summary>
public class ImportStore(AppDbContext db, IDataProtectionProvider protection, AuditLog audit, TimeProvider clock)
{
    private const string MappingSettingPrefix = "Import:Mapping:";

    /// <summary>
    /// Sessions expire 24 hours after creation; GetAsync and CleanUpAsync both compare against this
    /// ExpiresAt.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// Null properties are left out of the JSON, both in protected payloads and in stored mappings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Payloads protected under a different purpose string cannot be unprotected by this protector.
    /// </summary>
    private readonly IDataProtector _protector = protection.CreateProtector("CustomerPortal.Import.v1");

    public async Task<ImportSession> CreateAsync(Guid userId, string fileName, ImportFile file, CancellationToken ct = default)
    {
        // Sweep first so the table stays bounded however the traffic arrives.
        await CleanUpAsync(ct);

        var now = clock.GetUtcNow();
        // The name is stripped of any directory part and kept only if it is 1 to 260 characters
        // long, so "uploads/a.csv" becomes "a.csv" and an empty name becomes "import".
        var session = new ImportSession
        {
            Id = Guid.NewGuid(),
            CreatedByUserId = userId,
            FileName = Path.GetFileName(fileName) is { Length: > 0 and <= 260 } name ? name : "import",
            ProtectedData = Protect(file),
            CreatedAt = now,
            ExpiresAt = now + Lifetime
        };
        db.ImportSessions.Add(session);

        // The audit entry records sheet names and row counts but no cell contents.
        audit.Add(
            eventType: "import.file_uploaded",
            entityType: "ImportSession",
            entityId: session.Id.ToString(),
            details: new { session.FileName, Sheets = file.Sheets.Select(s => new { s.Name, Rows = s.Rows.Count, s.TooManyRows }), file.Encoding, file.Delimiter });

        await db.SaveChangesAsync(ct);
        return session;
    }

    /// <remarks>
    /// Only the <i>uploader</i> gets the session back, and only until it expires.
    /// </remarks>
    public async Task<ImportSession?> GetAsync(Guid id, Guid userId, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        var session = await db.ImportSessions.SingleOrDefaultAsync(s => s.Id == id, ct);
        // A missing, foreign or expired session all give null, so callers cannot tell these cases
        // apart.
        return session != null && session.CreatedByUserId == userId && session.ExpiresAt > now ? session : null;
    }

    public ImportFile ReadFile(ImportSession session) => Unprotect<ImportFile>(session.ProtectedData);

    /// <summary>
    /// ProtectedResult is null until SaveResultAsync runs, so this returns null before import.
    /// </summary>
    public ImportResult? ReadResult(ImportSession session) => Unprotect<ImportResult>(session.ProtectedResult);

    public static ImportMapping? ReadMapping(ImportSession session)
    {
        return session.MappingJson == null
            ? null
            : JsonSerializer.Deserialize<ImportMapping>(session.MappingJson, Json);
    }

    public async Task SaveMappingAsync(ImportSession session, ImportMapping mapping, IReadOnlyList<string> headers,
        Guid userId, CancellationToken ct = default)
    {
        session.MappingJson = JsonSerializer.Serialize(mapping, Json);

        // A signature over no headers would match every other empty file, so nothing is remembered.
        if (headers.Count == 0)
        {
            await db.SaveChangesAsync(ct);
            return;
        }

        // Any user's file with the same normalized headers maps to this one row, and the latest
        // save overwrites it.
        var key = MappingSettingPrefix + Signature(headers);
        var setting = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (setting == null)
            db.Settings.Add(setting = new Setting { Key = key });

        setting.Value = session.MappingJson;
        setting.UpdatedAt = clock.GetUtcNow();
        setting.UpdatedByUserId = userId;

        await db.SaveChangesAsync(ct);
    }

    /// <remarks>
    /// Keyed to the normalized <i>headers</i>, not the file name.
    /// </remarks>
    public async Task<ImportMapping?> RecallMappingAsync(IReadOnlyList<string> headers, CancellationToken ct = default)
    {
        var key = MappingSettingPrefix + Signature(headers);
        var json = await db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).SingleOrDefaultAsync(ct);
        try
        {
            // A stored value that no longer deserializes is treated as no remembered mapping.
            return json == null ? null : JsonSerializer.Deserialize<ImportMapping>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task SaveResultAsync(ImportSession session, ImportResult result, CancellationToken ct = default)
    {
        session.ProtectedResult = Protect(result);

        // The parsed input is no longer needed once imported. The row is kept until it expires.
        session.ProtectedData = null;
        session.ImportedAt = clock.GetUtcNow();

        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(ImportSession session, CancellationToken ct = default)
    {
        db.ImportSessions.Remove(session);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Headers are normalized, joined with the unit separator U+001F, hashed with SHA-256 and
    /// truncated to 16 bytes, giving 32 lowercase hex characters.
    /// </summary>
    private static string Signature(IReadOnlyList<string> headers) => Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\u001f', headers.Select(ImportFields.Normalize))))[..16]);

    public async Task<int> CleanUpAsync(CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        // This runs as a single bulk delete in the database, bypassing tracked entities and
        // SaveChangesAsync.
        return await db.ImportSessions.Where(s => s.ExpiresAt <= now).ExecuteDeleteAsync(ct);
    }

    private string Protect<T>(T value) => _protector.Protect(JsonSerializer.Serialize(value, Json));

    /// <summary>
    /// A payload that fails decryption, for example one protected under a different purpose, comes
    /// back as null instead of throwing.
    /// </summary>
    private T? Unprotect<T>(string? value) where T : class
    {
        if (value == null)
            return null;

        try
        {
            return JsonSerializer.Deserialize<T>(_protector.Unprotect(value), Json);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
