namespace CustomerPortal.Data;

/// <summary>
/// Which message this was when it was sent.
/// </summary>
public enum EmailKind
{
    /// <summary>
    /// Values fall in ranges (0–7, 20–24, 40–43). Add a new kind inside its group's range and never
    /// reuse a number, since each number keeps its meaning for messages already recorded.
    /// </summary>
    Unclassified = 0,
    Invitation = 1,
    TwoFactorReset = 2,
    TestEmail = 3,
    StaffNotification = 4,
    SystemNotice = 5,

    /// <summary>
    /// A request to sign (loose files, an uploaded contract, or a general appendix) — Phase 10.3b.
    /// </summary>
    SigningRequest = 6,

    /// <summary>The one-time test mail — several addresses, one attachment, to try out the jobs (Phase 10.3d).</summary>
    MailingTest = 7,

    /// <summary>A customer document request — may carry a time-limited upload link (Fase 10.4).</summary>
    DocumentRequest = 20,

    /// <summary>The 5-day reminder on an open document request (Fase 10.4).</summary>
    DocumentReminder = 21,

    /// <summary>The customer is asked to fetch and resubmit a rejected document (Fase 10.4b).</summary>
    DocumentRejected = 22,

    /// <summary>The advisor tells the customer the request is complete (Fase 10.4b).</summary>
    RequestCompleteToCustomer = 23,

    /// <summary>Questions about possibly unusual transactions (WWFT Art. 3 lid 12) — the link in the mail opens the portal (ADR-025 ).</summary>
    WwftQuestionnaire = 24,

    // Fase 10.4c distributions (the kind identifies a bulk distribution): a shown sender link, no tokens.
    /// <summary>A service mail to one customer (announcements, new features, availability).</summary>
    Mailing = 40,

    /// <summary>A newsletter mail to one customer.</summary>
    MailingFromAdvisor = 41,

    /// <summary>A birthday greeting, sent once in the birthday window.</summary>
    BirthdayMail = 42,

    /// <summary>
    /// The next free number in this block is 44. Numbers already used must keep their meaning.
    /// </summary>
    SecureMessage = 43,
}
