namespace CustomerPortal.Services.Persons;

/// <summary>
/// Whether, and to what extent, the person can act in the name of the company the document is
/// about — decided per document, and kept per person.
/// </summary>
public enum ExtractAuthority
{
    /// <summary>The document says nothing about it — the default.</summary>
    Unknown,
    /// <summary>
    /// Unknown is first, so it is the default, as its comment says.
    /// </summary>
    Sole,
    Joint,
    Full,
    Limited,
}
