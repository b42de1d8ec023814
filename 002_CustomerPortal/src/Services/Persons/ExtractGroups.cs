namespace CustomerPortal.Services.Persons;

/// <summary>
/// What each group of fields in a document answers, for the screen's chapters and its
/// per-chapter refresh.
/// </summary>
public static class ExtractGroups
{
    /// <summary>
    /// The strings name the chapters, for the refresh of one chapter at a time.
    /// </summary>
    public const string Company = "company";
    public const string Sbi = "sbi";
    public const string Locations = "locations";
    public const string Persons = "persons";
    public const string Wwft = "wwft";
}
