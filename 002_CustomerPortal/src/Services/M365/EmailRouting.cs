using CustomerPortal.Data;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Decides which mailbox sends each email.
///
/// This class exists so a test can hold the line, because "document requests go out
/// as the advisor" is a promise the firm has made a customer, and one careless line
/// should not be able to break it quietly.
/// </summary>
public static class EmailRouting
{
    /// <summary>
    /// Kinds a customer could easily take for a message from their advisor, and which
    /// therefore go out from the advisor's own mailbox.
    ///
    /// SecureMessage is here deliberately. A message waiting in the portal is the
    /// first time a customer finds out they have one, and a notice from an unknown
    /// address is an unknown address.
    /// </summary>
    public static readonly IReadOnlyList<EmailKind> AdvisorKinds = new[]
    {
        EmailKind.DocumentRequest,
        EmailKind.DocumentReminder,
        EmailKind.DocumentRejected,
        EmailKind.RequestCompleteToCustomer,
        EmailKind.WwftQuestionnaire,
        EmailKind.MailingFromAdvisor,
        EmailKind.BirthdayMail,
        EmailKind.SecureMessage,
    };

    /// <summary>
    /// Kinds sent from the portal's own mailbox.
    /// </summary>
    public static readonly IReadOnlyList<EmailKind> PortalKinds = new[]
    {
        EmailKind.Invitation,
        EmailKind.TwoFactorReset,
        EmailKind.SigningRequest,
        EmailKind.TestEmail,
        EmailKind.MailingTest,
        EmailKind.StaffNotification,
        EmailKind.SystemNotice,
        EmailKind.Mailing,
        EmailKind.Unclassified,
    };

    /// <summary>
    /// True only for SigningRequest and BirthdayMail. It does not consult AdvisorKinds, so adding a
    /// kind to that list leaves this answer unchanged, and it can differ from From: SigningRequest
    /// is listed in PortalKinds and From maps it to the portal mailbox, yet it returns true here.
    /// BirthdayMail is in AdvisorKinds and gives true from both. Every other kind returns false,
    /// including the rest of AdvisorKinds and Unclassified or any value not named.
    /// </summary>
    public static bool AlwaysFromAdvisor(EmailKind kind) =>
        kind is EmailKind.SigningRequest or EmailKind.BirthdayMail;

    /// <summary>The mailbox for a kind, ignoring the preference.</summary>
    public static EmailFrom From(EmailKind kind) =>
        AdvisorKinds.Contains(kind) ? EmailFrom.AdvisorMailbox : EmailFrom.PortalMailbox;

    /// <summary>
    /// Whether a reply goes to the advisor.
    ///
    /// Every kind sent from the advisor's mailbox does, and so do invitations,
    /// signing requests and mailings.
    /// </summary>
    public static bool RepliesToAdvisor(EmailKind kind) =>
        kind is EmailKind.Invitation or EmailKind.SigningRequest or EmailKind.Mailing
        || From(kind) == EmailFrom.AdvisorMailbox;

    /// <summary>The heading a customer sees when picking the address from a list.</summary>
    public static string Label(EmailKind kind) => kind switch
    {
        EmailKind.DocumentRequest => "Document requests",
        EmailKind.DocumentReminder => "Reminders about requested documents",
        EmailKind.DocumentRejected => "\"Please upload again\" after a review",
        EmailKind.RequestCompleteToCustomer => "\"All documents received\" to the customer",
        EmailKind.WwftQuestionnaire => "WWFT questionnaire invitation",
        EmailKind.MailingFromAdvisor => "Mailings set to \"send from each company's advisor\"",
        EmailKind.BirthdayMail => "The birthday mail",
        EmailKind.SecureMessage => "\"A secure message is waiting for you\"",
        EmailKind.Invitation => "Invitations to the portal",
        EmailKind.TwoFactorReset => "Sign-in and two-factor resets",
        EmailKind.SigningRequest => "Requests to sign a document",
        EmailKind.TestEmail => "Test emails",
        EmailKind.MailingTest => "Test emails of mailings",
        EmailKind.StaffNotification => "Notifications to staff",
        EmailKind.SystemNotice => "System messages, such as the certificate warning",
        EmailKind.Mailing => "Other mailings and newsletters",
        _ => "Other emails",
    };
}
