/*
 * Splits signing across three rows. SigningRequest holds the metadata, status, hashes and seal
 * results, SigningSigner holds one row per signer with its order and recorded signature details,
 * and SigningDocument holds the original and signed PDF bytes linked by RequestId.
 */
namespace CustomerPortal.Data;

// A document to sign, with ordered signers.
public class SigningRequest
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;
    public string Title { get; set; } = "";
    public string? Message { get; set; }
    public string FileName { get; set; } = "";
    /// <summary>
    /// OriginalSha256 and SizeBytes describe the original file, and the Signed fields below are
    /// nullable and stay null until they are set.
    /// </summary>
    public string OriginalSha256 { get; set; } = "";
    public long SizeBytes { get; set; }
    public int PageCount { get; set; }
    public SigningRequestStatus Status { get; set; }
    public Guid CreatedByUserId { get; set; }
    public string CreatedByName { get; set; } = "";
    public string CreatedByEmail { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? WithdrawnAt { get; set; }
    public string? WithdrawnByName { get; set; }
    public string? WithdrawReason { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string? SignedFileName { get; set; }
    public string? SignedSha256 { get; set; }
    public long? SignedSizeBytes { get; set; }
    /// <summary>
    /// Kept as text copies rather than a reference to a SigningCertificate row.
    /// </summary>
    public string? SealCertificateSubject { get; set; }
    public string? SealCertificateThumbprint { get; set; }
    public bool Timestamped { get; set; }
    public string? SealNote { get; set; }
    public string? SealError { get; set; }
    public string? SharePointItemId { get; set; }
    public string? SharePointError { get; set; }
    /// <summary>
    /// Starts as an empty list, and each signer's Order sets its place in the sequence.
    /// </summary>
    public List<SigningSigner> Signers { get; set; } = [];
}

// Kept apart from the lean list rows: the PDF bytes come with one explicit
// get, never by accident through the request row.
public class SigningDocument
{
    public Guid RequestId { get; set; }
    public byte[] Original { get; set; } = [];
    /// <summary>
    /// Nullable, whereas Original defaults to an empty array.
    /// </summary>
    public byte[]? Signed { get; set; }
}

public class SigningSigner
{
    public Guid Id { get; set; }
    public Guid RequestId { get; set; }
    public SigningRequest Request { get; set; } = null!;
    /// <summary>
    /// Nullable, so a signer need not be linked to a user.
    /// </summary>
    public Guid? UserId { get; set; }
    public int Order { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public bool IsStaff { get; set; }
    public SignerStatus Status { get; set; }
    public DateTimeOffset? FirstViewedAt { get; set; }
    public DateTimeOffset? SignedAt { get; set; }
    /// <summary>
    /// TypedName, SignedEmail, Ip, UserAgent, DocumentSha256 and CodeFingerprint are stored with
    /// the signature and stay null until then.
    /// </summary>
    public string? TypedName { get; set; }
    public string? SignedEmail { get; set; }
    public string? Ip { get; set; }
    public string? UserAgent { get; set; }
    public string? DocumentSha256 { get; set; }
    public string? CodeFingerprint { get; set; }
    /// <summary>
    /// DeclinedAt and DeclineReason record a refusal as the counterpart of SignedAt.
    /// </summary>
    public DateTimeOffset? DeclinedAt { get; set; }
    public string? DeclineReason { get; set; }
}
