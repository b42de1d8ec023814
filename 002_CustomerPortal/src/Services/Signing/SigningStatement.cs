namespace CustomerPortal.Services.Signing;

/// <summary>
/// What one signer signed, in the order they signed. The typed name is what they typed into the box that
/// said they would sign electronically; the account name, email and IP are who that account is and where
/// the request came from.
/// </summary>
public record StatementSigner(string TypedName, string AccountName, string Email, DateTimeOffset SignedAt, string Ip, bool HashMatched);

/// <summary>
/// The record of one signing request: the document and its hash, who sent it and when, who issued the seal,
/// and the signers in the order they signed.
/// </summary>
/// <param name="OriginalSha256">SHA-256 of the uploaded PDF: the exact document the signers saw.</param>
public record SigningStatement(
	Guid RequestId,
	string Title,
	string FileName,
	int PageCount,
	string OriginalSha256,
	string SentBy,
	DateTimeOffset SentAt,
	string IssuedBy,
	string Seal,
	IReadOnlyList<StatementSigner> Signers);
