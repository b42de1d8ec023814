namespace CustomerPortal.Services.Companies;

/// <summary>
/// One step towards a <em>complete</em> client - a fact that is not there, what that means, and the page
/// (and fragment) where it is filled in.
/// </summary>
public sealed record CompletenessItem(
    string Missing,
    string Consequence,
    string Page,
    string? FragmentId = null,
    object[]? PageArgs = null,
    /// <summary>
    /// The person the row is <em>about</em>, if any.
    /// </summary>
    Guid? RelatedPersonId = null,
    /// <summary>
    /// The concrete case for this client (<em>this person has no e-mail</em>), rather than the generic need
    /// (<em>the people need an e-mail address</em>).
    /// </summary>
    string? Detail = null);
