namespace CustomerPortal.Services.Kvk;

/// <summary>
/// One field the operator reviewed, as it was shown.
/// </summary>
/// <param name="Key">The KVK field key.</param>
/// <param name="Label">What the operator saw beside the value.</param>
/// <param name="Current">The value on the customer record before the import.</param>
/// <param name="Proposed">What KVK said.</param>
/// <param name="Same">True when what would be imported is exactly what is already stored.</param>
/// <param name="Suggested">True when the field is offered as a suggestion.</param>
public sealed record KvkFieldChange(string Key, string Label, string Current, string Proposed, bool Same, bool Suggested);

/// <summary>
/// The preview the operator reviewed for one KVK number: the company, the
/// environment it was fetched from, and the compared fields.
/// </summary>
/// <param name="Sealed">The exact rendering the operator reviewed.</param>
public sealed record KvkPreview(KvkCompany Company, KvkEnvironment Environment, List<KvkFieldChange> Changes, string Sealed);
