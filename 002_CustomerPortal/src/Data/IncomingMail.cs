/*
 * Entity for one received e-mail: sender, subject, plain-text body and attachment count, plus how
 * it relates to customers. CustomerId is optional, and possible customers are kept as text in
 * CandidateCustomerIds. SenderCheck, HoldReason and Status record checking and handling, and the
 * Handled fields record who dealt with it.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Data;

public class IncomingMail
{
    public Guid Id { get; set; }

    public string MessageId { get; set; } = "";

    public string? InternetMessageId { get; set; }

    public string FromAddress { get; set; } = "";

    public string? FromName { get; set; }

    public DateTimeOffset ReceivedAt { get; set; }

    public string Subject { get; set; } = "";

    public string BodyText { get; set; } = "";

    public int AttachmentCount { get; set; }

    public IncomingMailStatus Status { get; set; }

    public Guid? CustomerId { get; set; }

    public string? CandidateCustomerIds { get; set; }

    public IncomingMailSenderCheck SenderCheck { get; set; }

    public IncomingMailHoldReason HoldReason { get; set; }

    public string? AttachmentResults { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? HandledAt { get; set; }
    public Guid? HandledByUserId { get; set; }

    public string? HandledByName { get; set; }
}
