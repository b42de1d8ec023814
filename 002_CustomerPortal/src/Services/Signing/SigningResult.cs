namespace CustomerPortal.Services.Signing;

/// <summary>The outcome of a signing/certificate step.</summary>
public record SigningResult(bool Ok, string? Error = null, Guid? RequestId = null, bool Completed = false)
{
    /// <summary>
    /// Leaves RequestId null and Completed false, so failures carry only the error text.
    /// </summary>
    public static SigningResult Fail(string error) => new(false, error);
}
