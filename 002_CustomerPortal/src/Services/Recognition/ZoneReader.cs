namespace CustomerPortal.Services.Recognition;

/// <summary>One way of reading a zone of a capture.</summary>
/// <param name="Name">Named in the log, and in what is passed on as readings.</param>
public sealed record ZoneReader(string Name, Func<GreyImage, CancellationToken, Task<string>> ReadAsync);
