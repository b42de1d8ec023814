/*
 * Holds one personal-data finding from KnowledgeScan.Scan, which deduplicates hits by kind and
 * name.
 */
namespace CustomerPortal.Services.Recognition.KnowledgePacks;

/// <summary>
/// Name is null except for "name" hits, where it holds the matched name.
/// </summary>
public sealed record ScanHit(string Kind, string? Name = null);
