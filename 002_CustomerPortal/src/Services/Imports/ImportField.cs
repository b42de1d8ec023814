/*
 * Record describing one import field, with IsDate defaulting to false when omitted.
 */
namespace CustomerPortal.Services.Imports;

public sealed record ImportField(
    string Key,
    string Label,
    ImportFieldGroup Group,
    int MaxLength,
    string[] Synonyms,
    bool IsDate = false);
