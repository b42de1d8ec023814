namespace CustomerPortal.Services.Signing;

/// <summary>Whether the bytes <see cref="IDocumentSealer.SealAsync"/> pressed actually read back as a PDF.</summary>
public record PdfCheck(bool Ok, int PageCount, string Sha256, string? Error)
{
    /// <summary>
    /// PageCount 0 and an empty hash mean nothing was checked. They are not a hash of empty input.
    /// </summary>
    public static PdfCheck Fail(string error) => new(false, 0, "", error);
}
