/*
 * Declares three sealed positional records; record equality compares their fields, but the
 * List<Guid> members compare by reference, not contents.
 */
namespace CustomerPortal.Services.M365;

public sealed record AttachmentOutcome(string Name, Guid? UploadId, string? Error);

public sealed record IncomingMailPass(DateTimeOffset At, int Read, int Linked, int Unknown, string? Problem);

public sealed record MailMatch(List<Guid> Customers, Guid? UserId, List<Guid> Candidates, bool OfficeDomain, bool UnconfirmedOnly);
