namespace CustomerPortal.Services.Signing;

public interface IDocumentSealer
{
    /// <summary>Whether anything can be sealed here and now.</summary>
    Task<SealerIdentity> DescribeAsync(CancellationToken ct);

    /// <summary>Seals a finalised copy of the PDF.</summary>
    Task<SealResult> SealAsync(byte[] pdf, SealRequest request, CancellationToken ct);
}
