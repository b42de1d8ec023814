/*
 * Holds the KvK environment and API key, with derived checks and a masked key for display.
 */
using System.Security.Cryptography;
using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace CustomerPortal.Services.Kvk;

public sealed class KvkSettings
{
    public KvkEnvironment Environment { get; set; }
    public string? ApiKey { get; set; }
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ApiKey);
    public bool IsPublicTestKey => ApiKey == "<kvk-public-test-key>";
    /// <summary>
    /// "abcdef12" shows as "…ef12"; keys of four characters or fewer show only "…"; null stays
    /// null.
    /// </summary>
    public string? MaskedKey => ApiKey is { Length: > 4 } k ? "…" + k[^4..] : ApiKey is null ? null : "…";
}
