using CustomerPortal.Data;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// What a classifier thinks one bulk-inbox email is.
/// </summary>
///
/// <param name="Bucket">What the sweep should do with the email.</param>
/// <param name="Reason">One short sentence, shown on the uncertain list and in the operations log.</param>
/// <param name="Type">
/// The <c>RequestType.Type</c> a client would have picked; null on a personal, no-request or genuine-uncertainty
/// verdict.
/// </param>
/// <param name="Confidence">The classifier's confidence in the verdict.</param>
/// <param name="Year">Jaarrekening / BTW (IB / VPB) filing year when the email or its subject names one, else null.</param>
/// <param name="KvkNumber">KVK number named in the e-mail or on a company-status request, else null.</param>
/// <param name="PartnerHint">The partner name the email points to, else null.</param>
/// <param name="EmployeeKey">
/// The employee this request is about when it concerns someone's BSN or salary, else null.
/// </param>
public sealed record BulkVerdict(
    BulkBucket Bucket,
    string Reason,
    string? Type = null,
    int Confidence = 0,
    int? Year = null,
    string? KvkNumber = null,
    string? PartnerHint = null,
    string? EmployeeKey = null)
{
    /// <summary>The sending mailbox, exactly as given.</summary>
    public string? Sender { get; init; }

    /// <summary>The message subject.</summary>
    public string? Subject { get; init; }

    /// <summary>
    /// One hint per person block printed in the email, in document order. Empty where none were read.
    /// </summary>
    public IReadOnlyList<BulkPersonHint> Persons { get; init; } = [];

    /// <summary>
    /// One line on which phase decided and on which wording, for the operations log and the uncertain list.
    /// </summary>
    public string? Evidence { get; init; }
}
