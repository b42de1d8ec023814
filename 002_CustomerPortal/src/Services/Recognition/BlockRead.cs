namespace CustomerPortal.Services.Recognition;

/// One block of the form read from one of the case's documents, with its values.
public sealed record BlockRead(string Kind, Dictionary<string, string> Values)
{
    /// <summary>
    /// Not in the constructor; set with an initializer, else it stays null.
    /// </summary>
    public string Anchor { get; init; }
}
